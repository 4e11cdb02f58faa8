/*
 * Loads RTF text from the AccountActivation resource into the rich text box when the window is
 * built, and opens a clicked hyperlink's target in the default browser. A failure in either step
 * is shown in an error message box rather than thrown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using System.Windows.Resources;
using BrilaVoBridge;

namespace WelneVia
{
	/// <summary>
	/// Interaction logic for AccountActivationWindow.xaml
	/// </summary>
	public partial class AccountActivationWindow : Window
	{
		public AccountActivationWindow()
		{
			InitializeComponent();

			try
			{
				using (Stream s = Extensions.GenerateStreamFromString(ObtaRa.Properties.Resources.AccountActivation))
				{
					// Rewinds the stream so Load reads the RTF from its first byte.
					s.Position = 0;
					// Selecting everything first makes Load replace the whole document instead of
					// inserting at the caret.
					rtbInfo.SelectAll();
					rtbInfo.Selection.Load(s, DataFormats.Rtf);
					// Collapses the selection to its start so the loaded text is not left
					// highlighted.
					rtbInfo.Selection.Select(rtbInfo.Selection.Start, rtbInfo.Selection.Start);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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
	}
}
