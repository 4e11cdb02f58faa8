/*
 * Lets the user re-enter the account email and password. The constructor fills a NewDoctorModel
 * from the values stored under SettingsHelper.BridgeKeyPath in the local-machine registry. The
 * submit handler checks the credentials through CloudService.Login on a background thread. It then
 * posts the result back to the window's dispatcher, which on success writes the token, the email
 * and a CreateMD5 hash of the password back to the registry, shows the message and closes the
 * window. Waiter covers the main window while the login runs.
 */
using BrilaVoBridge;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading;

namespace WelneVia
{
	/// <summary>
	/// Interaction logic for ManageAccountWindow.xaml
	/// </summary>
	public partial class ManageAccountWindow : Window
	{
		private CloudService _cloudService;

		/// <summary>
		/// The model is the DataContext, so the form edits it and the submit handler reads Email
		/// and Password from it.
		/// </summary>
		private NewDoctorModel _model = new NewDoctorModel();

		public ManageAccountWindow(CloudService cloudService)
		{
			InitializeComponent();

			this._cloudService = cloudService;

			try
			{
				using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ObtaRa.SettingsHelper.BridgeKeyPath))
				{
					if (key != null)
					{
						_model.Token = (string)key.GetValue(ObtaRa.SettingsHelper.AuthTokenKey);

						// The part of the decoded token after the first '+' is taken as the
						// password; for example "user+secret" gives splitIndex 4 and Password
						// "secret".
						var token = BrilaVoBridge.Extensions.DecodeBase64(_model.Token);
						var splitIndex = token.IndexOf('+');
						// A '+' at index 0, a '+' as the last character, or no '+' at all (index
						// -1) leaves Password unset.
						if (splitIndex > 0 && splitIndex < token.Length - 1)
						{
							_model.Password = token.Substring(splitIndex + 1);
						}
						_model.Email = (string)key.GetValue(ObtaRa.SettingsHelper.UserEmailKey);
					}
				}
				this.DataContext = _model;
				// The password is pushed into the box by hand because PasswordBox.Password is not
				// a dependency property and cannot be bound.
				passwordBox.Password = _model.Password;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void btnSubmit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (this.IsValid())
				{
					// These locals are captured by the thread lambda and by the dispatcher action,
					// which is how the worker's results reach the UI-thread code.
					string message = "";
					bool loginResult = false;
					int brilavoId = -1;

					new Thread(() =>
					{
						message = _cloudService.Login(_model.Email, _model.Password, out loginResult);

						Action action = () =>
						{
							try
							{
								progessBar.Visibility = Visibility.Collapsed;

								if (loginResult)
								{
									using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(ObtaRa.SettingsHelper.BridgeKeyPath))
									{
										key.SetValue(ObtaRa.SettingsHelper.AuthTokenKey, _model.Token);
										key.SetValue(ObtaRa.SettingsHelper.UserEmailKey, _model.Email);
										key.SetValue(ObtaRa.SettingsHelper.PasswordKey, BrilaVoBridge.Extensions.CreateMD5(_model.Password));
									}
								}

								if (brilavoId > -1)
								{
									MessageBox.Show(@"Your new account is now active. Login with your email as the username at brilavo.com, or right-click the BrilaVo-Bridge application from the task bar, and select ""Go to my account"". If you ever change your password, select ""Account settings"" and update the BrilaVo-Bridge too.", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
								}
								else
								{
									MessageBox.Show(message, "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
								}

								if (loginResult)
								{
									this.Close();
								}
							}
							catch (Exception ex)
							{
								MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
							}
						};

						// The action touches controls and the registry, so it must run on the UI
						// thread; BeginInvoke queues it and the worker does not wait for it.
						this.Dispatcher.BeginInvoke(action);

						Waiter.HideWaiter();

					})
					{
						IsBackground = true,
						Name = "Register Thread"
					}.Start();

					// This runs on the UI thread right after the worker starts, and ShowWaiter
					// opens the overlay with ShowDialog, so the queued action and HideWaiter run
					// inside that modal message loop.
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
			this.Close();
		}

		private void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			var passwordBox = sender as PasswordBox;

			if (passwordBox != null)
			{
				// Mirrors the password into Tag, giving XAML a bindable copy of a value that
				// cannot itself be bound.
				passwordBox.Tag = passwordBox.Password;
			}
		}
	}
}
