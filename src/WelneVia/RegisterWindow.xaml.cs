/*
 * Registers a new account or signs in to an existing one, and _isSignIn switches the form between
 * the two. Submit first tries CloudService.Login on a background thread. If that fails in register
 * mode, it creates the account with CreateNewDoctor and counts a returned id above -1 as success.
 * The result is posted to the window's dispatcher, which on success stores the token, the email
 * and a CreateMD5 hash of the password in the local-machine registry, then closes with
 * DialogResult true. Closing the window without a successful result shuts the whole application
 * down.
 */
using BrilaVoBridge;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading;

namespace WelneVia
{
	/// <summary>
	/// Interaction logic for RegisterWindow.xaml
	/// </summary>
	public partial class RegisterWindow : Window
	{
		private CloudService _cloudService;

		private NewDoctorModel _model = new NewDoctorModel();
		/// <summary>
		/// This is a field rather than a local because OnClosing reads it to decide whether closing
		/// ends the application.
		/// </summary>
		private bool _loginResult;

		/// <summary>
		/// True while the window is in sign-in mode with the name fields and license text hidden;
		/// SignIn_MouseLeftButtonDown sets it and btnClose_Click clears it.
		/// </summary>
		private bool _isSignIn;

		public RegisterWindow(CloudService cloudService)
		{
			InitializeComponent();

			this._cloudService = cloudService;
			this.DataContext = _model;
			// The password is set by hand because PasswordBox.Password cannot be bound.
			passwordBox.Password = _model.Password;
		}

		private void btnSubmit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (this.IsValid())
				{
					string message = "";
					int brilavoId = -1;
					bool alreadyExists = false;

					new Thread(() =>
						{
							try
							{
								// Login is tried in both modes, so registering with an email and
								// password that already work signs in instead of creating an
								// account.
								message = _cloudService.Login(_model.Email, _model.Password, out _loginResult);

								if (!_loginResult)
								{
									if (_isSignIn)
									{
										// In sign-in mode a failed login never falls through to
										// account creation.
										message = "Wrong email or password. Please try again.";
									}
									else
									{
										message = _cloudService.CreateNewDoctor(_model.Fname, _model.Lname, _model.Phone, _model.Email, _model.Password, _model.Credits, out brilavoId, out alreadyExists);
										// For example, a returned id of 57 makes _loginResult
										// true, while an id of -1 counts as a failure and the
										// server's message is shown.
										_loginResult = brilavoId > -1;
									}
								}

								Action action = () =>
								{
									try
									{
										progessBar.Visibility = Visibility.Collapsed;

										if (_loginResult)
										{
											using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(ObtaRa.SettingsHelper.BridgeKeyPath))
											{
												key.SetValue(ObtaRa.SettingsHelper.AuthTokenKey, _model.Token);
												key.SetValue(ObtaRa.SettingsHelper.UserEmailKey, _model.Email);
												key.SetValue(ObtaRa.SettingsHelper.PasswordKey, BrilaVoBridge.Extensions.CreateMD5(_model.Password));
											}
										}

										// A new id shows the fixed activation text; a sign-in or a
										// failure shows the message returned by Login or
										// CreateNewDoctor.
										if (brilavoId > -1)
										{
											MessageBox.Show(this, @"Your new account is now active. Login with your email as the username at brilavo.com, or right-click the BrilaVo-Bridge application from the task bar, and select ""Go to my account"". If you ever change your password, select ""Account settings"" and update the BrilaVo-Bridge too.", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
										}
										else
										{
											MessageBox.Show(this, message, "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
										}

										if (_loginResult)
										{
											// Setting DialogResult before Close lets the caller of
											// ShowDialog see the success. Because _loginResult is
											// already true, OnClosing does not shut the
											// application down.
											this.DialogResult = true;
											this.Close();
										}
									}
									catch (Exception ex)
									{
										MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
									}
								};

								this.Dispatcher.BeginInvoke(action);

								// Queued after the action, so the overlay is hidden only once the
								// result handling has been posted.
								Waiter.HideWaiter();
							}
							catch (Exception ex)
							{
								// The overlay is hidden here too, because when Login or
								// CreateNewDoctor throws, the HideWaiter call in the try block is
								// never reached.
								Waiter.HideWaiter();
								MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
							}
						})
						{
							IsBackground = true,
							Name = "Register Thread"
						}.Start();

					Waiter.ShowWaiter();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			// In sign-in mode the close button acts as a back button: it restores the register
			// form instead of closing the window.
			if (_isSignIn)
			{
				this.Title = "BrilaVo Service Register";

				txtPrompt.Visibility = txtFirstName.Visibility = txtSecondName.Visibility = rtbLicenseAgreement.Visibility = lbFirstName.Visibility = lbSecondName.Visibility = Visibility.Visible;
				_isSignIn = false;
			}
			else
				this.Close();
		}

		private void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			var passwordBox = sender as PasswordBox;

			if (passwordBox != null)
			{
				// Mirrors the password into Tag, giving XAML a bindable copy.
				passwordBox.Tag = passwordBox.Password;
			}
		}

		private void Hyperlink_MouseLeftButtonDown(object sender, MouseEventArgs e)
		{
			try
			{
				BrowserHelper.OpenUrlWithDefaultBrowser(((Hyperlink)sender).NavigateUri.ToString());
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void SignIn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.Title = "BrilaVo Service Sign In";

			// Hides the name fields, prompt and license text, which sign-in does not use.
			txtPrompt.Visibility = txtFirstName.Visibility = txtSecondName.Visibility = rtbLicenseAgreement.Visibility = lbFirstName.Visibility = lbSecondName.Visibility = Visibility.Collapsed;
			_isSignIn = true;
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);

			// Any close without a successful login or registration ends the application, including
			// the close button in register mode.
			if (!_loginResult)
				Application.Current.Shutdown();
		}
	}
}
