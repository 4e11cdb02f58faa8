/*
 * Owns the single notification-area icon and its context menu, and the icon is created on first
 * use through Instance. ShowTrayIcon builds the icon once and makes it visible. The menu opens
 * ManageAccountWindow, opens the account page in the browser with the stored credentials, or ends
 * the process. The two account items need the CloudService property to be set and do nothing
 * without it.
 */
using BrilaVoBridge;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace WelneVia
{
	public class TrayHelper
	{
		private NotifyIcon notifyIcon;

		private static TrayHelper _instance;

		public static TrayHelper Instance
		{
			get
			{
				// Created on first access; every later access returns the same object.
				return _instance ?? (_instance = new TrayHelper());
			}
		}

		public CloudService CloudService { get; set; }

		private TrayHelper()
		{
		}

		public void ShowTrayIcon()
		{
			try
			{
				// The icon and menu are built only once, and later calls just make the icon
				// visible again.
				if (notifyIcon == null)
				{
					var ManageMenuItem = new System.Windows.Forms.MenuItem("Account settings", ManageAccount_Click);

					var AccountMenuItem = new System.Windows.Forms.MenuItem("Go to my account", GoToAccount_Click);

					var CloseMenuItem = new System.Windows.Forms.MenuItem("Close", CloseItem_Click);

					notifyIcon = new NotifyIcon()
					{
						Icon = ObtaRa.Properties.Resources.BrilaVo,
						Text = "BrilaVo Bridge",
						ContextMenu = new System.Windows.Forms.ContextMenu(new System.Windows.Forms.MenuItem[] { ManageMenuItem, AccountMenuItem, new System.Windows.Forms.MenuItem("-"), CloseMenuItem })
					};
				}

				notifyIcon.Visible = true;
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.ToString(), "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}

		private void CloseItem_Click(object sender, EventArgs e)
		{
			try
			{
				// Hiding first takes the icon out of the notification area before the process ends
				// below.
				this.HideTrayIcon();

				System.Windows.Application.Current.Shutdown();

				// Kill ends the process at once, even if Shutdown leaves a foreground thread
				// running.
				System.Diagnostics.Process.GetCurrentProcess().Kill();
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.ToString(), "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}

		private void ManageAccount_Click(object sender, EventArgs e)
		{
			try
			{
				if (CloudService != null)
				{
					var win = new ManageAccountWindow(CloudService);
					// ShowDialog blocks this menu handler until the window closes.
					win.ShowDialog();					
				}
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.ToString(), "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}

		private void GoToAccount_Click(object sender, EventArgs e)
		{
			try
			{
				using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ObtaRa.SettingsHelper.BridgeKeyPath))
				{
					// With no registry key or no CloudService, the item does nothing.
					if (key != null && CloudService != null)
					{
						var url = CloudService.AccountsUrl;

						string email = (string)key.GetValue(ObtaRa.SettingsHelper.UserEmailKey);
						// This is the value the account windows store under PasswordKey, which is
						// the CreateMD5 result and not the typed password.
						string pass = (string)key.GetValue(ObtaRa.SettingsHelper.PasswordKey);

						url = url + @"?action=login&user=" + System.Net.WebUtility.UrlEncode(email) + "&password=" + System.Net.WebUtility.UrlEncode(pass);

						BrowserHelper.OpenUrlWithDefaultBrowser(url);
					}
				}
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.ToString(), "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}

		public void HideTrayIcon()
		{
			try
			{
				// Only hides the icon; ShowTrayIcon can make the same icon visible again.
				if (notifyIcon != null)
					notifyIcon.Visible = false;
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.ToString(), "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}
	}
}
