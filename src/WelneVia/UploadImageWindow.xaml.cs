/*
 * Window that reads stored credentials from the registry, fills an UploadCaseModel from a supplied
 * image and, once loaded, uploads the case through CloudService on a background thread. Worker
 * threads only call the service and then queue a UI lambda through the Dispatcher, which updates
 * the progress bar, buttons and check box and either opens the result URL or shows a message. The
 * Check button repeats the readiness query for the stored transaction id. The visible progress bar
 * doubles as a busy flag: OnClosing refuses to close while it shows, so each UI lambda hides it
 * before calling Close.
 */
using System;
using System.Windows;
using System.IO;
using System.Net;
using System.Threading;
using BrilaVoBridge;
using ObtaRa;
using Microsoft.Win32;

namespace WelneVia
{
    /// <summary>
    /// Interaction logic for UploadImageWindow.xaml
    /// </summary>
    public partial class UploadImageWindow : Window
    {
        private CloudService _cloudService;
        /// <summary>
        /// These defaults stay in place when no image is given or the registry key is absent.
        /// </summary>
        private UploadCaseModel _model = new UploadCaseModel { Name = "New Patient", Age = 22, Gender = 0 };

        public UploadImageWindow(CloudService cloudService)
        {
            InitializeComponent();
            this._cloudService = cloudService;

            try
            {
                // OpenSubKey returns null when the key is missing, leaving Token null so the
                // upload guard in the Loaded handler fails.
                using (RegistryKey bridgeSettings = Registry.LocalMachine.OpenSubKey(SettingsHelper.BridgeKeyPath))
                {
                    if (bridgeSettings != null)
                    {
                        // The casts throw if a value is stored as a non-string type; the catch
                        // then skips setting DataContext.
                        _model.Token = (string)(bridgeSettings.GetValue(SettingsHelper.AuthTokenKey));
                        _model.User = (string)(bridgeSettings.GetValue(SettingsHelper.UserEmailKey));
                        _model.Password = (string)(bridgeSettings.GetValue(SettingsHelper.PasswordKey));
                    }
                }
                this.DataContext = _model;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Chains to the first constructor so the registry values and DataContext are in place
        /// before image data overwrites the defaults.
        /// </summary>
        public UploadImageWindow(CloudService cloudService, IUploadImage image)
            : this(cloudService)
        {
            try
            {
                if (image != null)
                {
                    // Any other date layout throws FormatException, which lands in the catch below
                    // before the Loaded handler is attached, so no upload starts.
                    DateTime dateOfBirth = DateTime.ParseExact(image.DateOfBirth, "dd.MM.yyyy", null);
                    var today = DateTime.Now;               // Save today's date.
                    var age = today.Year - dateOfBirth.Year;   // Calculate the age.
                    // Subtract a year if the birthday has not come yet this year
                    if (dateOfBirth > today.AddYears(-age)) age--;
                    // Example: a year difference of 30 with the birthday still later this year
                    // gives 29.
                    _model.Age = age;
                    _model.FilePath = image.FileName;
                    _model.Name = image.LastName + " " + image.FirstName;
                    // Only an exact "M" after trimming maps to 0 (Male); every other value,
                    // including lowercase "m", maps to 1.
                    _model.Gender = (image.Sex.Trim() == "M") ? 0 : 1;
                    // The upload starts from Loaded only for windows built with a non-null image.
                    this.Loaded += UploadImageWindow_Loaded;
                    txtPatientInfo.Text = _model.ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UploadImageWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // this.IsValid walks the logical tree for binding errors and opens the tooltips of
                // failing controls; the model check needs a file path and a token.
                if (this.IsValid() && _model != null && _model.IsValid())
                {
                    btnClose.IsEnabled = false;
                    // These locals are captured by both the worker and the UI lambda; the worker
                    // writes them before BeginInvoke queues the lambda.
                    HttpWebResponse response = null;
                    bool? isReady = null;
                    string redirectUrl = null;
                    string transactionId = null;
                    string message = null;
                    new Thread(() =>
                    {
                        try
                        {
                            message = _cloudService.UploadCase(_model.Token, _model.Name, _model.Age, _model.Gender, _model.FilePath, out response, out isReady, out redirectUrl, out transactionId);
                            // The local file is removed once UploadCase returns, whatever its
                            // result; if UploadCase throws, the file stays.
                            if (File.Exists(_model.FilePath))
                                File.Delete(_model.FilePath);
                            if (isReady.HasValue && isReady.Value)
                            {
                                // A case ready at once skips the Check step: GetCeph replaces
                                // message and redirectUrl.
                                message = _cloudService.GetCeph(_model.Token, transactionId, out redirectUrl);
                            }

                            Action a = () =>
                                {
                                    progessBar.Visibility = System.Windows.Visibility.Hidden;
                                    btnClose.IsEnabled = true;
                                    // A non-empty transaction id is stored on the model and
                                    // enables Check, so btnCheck_Click can query it later.
                                    if (!string.IsNullOrWhiteSpace(transactionId))
                                    {
                                        btnCheck.IsEnabled = true;
                                        _model.TransactionId = transactionId;
                                        cbIsReady.IsChecked = isReady;
                                        // The redirect is opened only when it passes IsValidUrl;
                                        // the window then closes, which succeeds because the
                                        // progress bar was hidden above.
                                        if (isReady.HasValue && isReady.Value && redirectUrl.IsValidUrl())
                                        {
                                            OpenUrl(redirectUrl);
                                            this.Close();
                                        }
                                        else
                                        {
                                            MessageBox.Show(this, "The file is being reviewed by our team and will be completed within a day - you'll be notified by email when its ready, then login to your account at Brilavo.com", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                                        }

                                        return;
                                    }
                                    else
                                    { 
                                        // Without a transaction id, a 401 response closes this
                                        // window and opens AccountActivationWindow modally; any
                                        // other outcome falls through to show the server message.
                                        if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                                        {
                                            this.Close();
                                            new AccountActivationWindow().ShowDialog();
                                            return;
                                        }
                                    }

                                    MessageBox.Show(this, message, "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                                };
                            this.Dispatcher.BeginInvoke(a);
                            Waiter.HideWaiter();
                        }
                        catch (Exception ex)
                        {
                            // Restores the progress bar and Close button on the UI thread; the
                            // error box itself is shown from the worker thread with no owner.
                            Action a = () =>
                                {
                                    progessBar.Visibility = System.Windows.Visibility.Hidden;
                                    btnClose.IsEnabled = true;
                                };
                            this.Dispatcher.BeginInvoke(a);
                            Waiter.HideWaiter();
                            MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }) { IsBackground = true, Name = "Upload Image Thread" }.Start();
                    // Runs on the UI thread right after the worker starts; the worker hides it on
                    // both its success and error paths.
                    Waiter.ShowWaiter();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                btnClose.IsEnabled = false;
                bool? isReady = null;
                string redirectUrl = "";
                string message = null;
                // Token and transaction id are copied before the thread starts so the worker does
                // not read the model.
                string token = _model.Token;
                string transactionId = _model.TransactionId;
                new Thread(() =>
                {
                    try
                    {
                        message = _cloudService.CheckIfReady(token, transactionId, out isReady);
                        if (isReady.HasValue && isReady.Value)
                        {
                            message = _cloudService.GetCeph(token, transactionId, out redirectUrl);
                        }

                        Action a = () =>
                        {
                            progessBar.Visibility = System.Windows.Visibility.Hidden;
                            btnClose.IsEnabled = true;
                            cbIsReady.IsChecked = isReady;
                            // Three outcomes: null readiness shows the server message, false
                            // reports not processed, and true opens a non-empty redirect and
                            // closes or else shows the message.
                            if (isReady.HasValue)
                            {
                                if (isReady.Value)
                                {
                                    if (!string.IsNullOrWhiteSpace(redirectUrl))
                                    {
                                        OpenUrl(redirectUrl);
                                        this.Close();
                                    }
                                    else
                                        MessageBox.Show(this, message, "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                                }
                                else
                                    MessageBox.Show(this, "The image was not processed yet", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else
                            {
                                MessageBox.Show(this, message, "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        };
                        this.Dispatcher.BeginInvoke(a);
                        Waiter.HideWaiter();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }) { IsBackground = true, Name = "Check Thread" }.Start();
                Action a2 = () =>
                {
                    Waiter.ShowWaiter();
                };
                // The waiter is queued on the Dispatcher instead of shown directly, so it runs
                // after this handler returns.
                this.Dispatcher.BeginInvoke(a2);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OpenUrl(string url)
        {
            try
            {
                if (!url.StartsWith("http"))
                {
                    url = "http://" + url;
                }

                // A plain substring test: a url already containing "user" anywhere, even in its
                // path, gets no user parameter; the first added parameter uses ? and later ones &.
                if (!url.Contains("user") && !string.IsNullOrWhiteSpace(_model.User))
                {
                    url += (url.Contains("?") ? "&" : "?") + "user=" + WebUtility.UrlEncode(_model.User);
                }

                if (!url.Contains("password") && !string.IsNullOrWhiteSpace(_model.Password))
                {
                    // Same rule for the password, URL-encoded through WebUtility.
                    url += (url.Contains("?") ? "&" : "?") + "password=" + WebUtility.UrlEncode(_model.Password);
                }

                BrowserHelper.OpenUrlWithDefaultBrowser(url);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // base.OnClosing raises Closing first, so this assignment overrides any handler's
            // choice: the window stays open while the progress bar is visible.
            e.Cancel = progessBar.IsVisible;
        }
    }
}
