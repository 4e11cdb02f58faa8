/*
 * Holds registry value names and a per-user key path for bridge settings, which UploadImageWindow
 * opens under LocalMachine to read the token, e-mail and password.
 */
using System;
using System.IO;
using System.Windows;

namespace ObtaRa
{
    public static class SettingsHelper
    {
        public const string AuthTokenKey = "authToken";
        public const string UserEmailKey = "userEmail";
        public const string PasswordKey = "password";

        public static readonly string BridgeKeyPath;

        static SettingsHelper()
        {
            BridgeKeyPath = @"Software\BrilaVo\Bridge";
            try
            {
                DirectoryInfo info = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.None));
                if (info.Exists && info.Parent != null)
                {
                    // Appends the parent folder name of the Personal special folder, so a Personal
                    // folder at ...\X\Documents gives Software\BrilaVo\Bridge\X; on any exception
                    // the unsuffixed default stays.
                    BridgeKeyPath = @"Software\BrilaVo\Bridge\" + info.Parent.Name;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }
    }
}
