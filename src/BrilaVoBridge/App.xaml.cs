/*
 * At startup the cloud client is built from the CloudServiceUrl setting and handed to
 * registration, the tray icon and, when the command line names an image, its upload window. Any
 * exception is shown in a message box and shuts the application down.
 */
using System;
using System.Configuration;
using System.Windows;
using Microsoft.Win32;
using ObtaRa;
using WelneVia;

namespace BrilaVoBridge
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			try
			{
				var cloudService = new CloudService(ConfigurationManager.AppSettings["CloudServiceUrl"]);

				var key = Registry.LocalMachine.CreateSubKey(SettingsHelper.BridgeKeyPath);
				// Registration runs only when the registry holds no token, and a dialog that isn't
				// confirmed returns here before the tray icon is shown.
				if (key.GetValue(SettingsHelper.AuthTokenKey) == null && new RegisterWindow(cloudService).ShowDialog() != true)
					return;

				TrayHelper.Instance.CloudService = cloudService;
				TrayHelper.Instance.ShowTrayIcon();

				var image = UploadImage.FromCommandLine(e.Args);
				if (image != null)
					new UploadImageWindow(cloudService, image).Show();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				this.Shutdown();
			}
		}
	}
}
