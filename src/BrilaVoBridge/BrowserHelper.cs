using System.Diagnostics;

namespace BrilaVoBridge
{
    public static class BrowserHelper
    {
        /// <summary>
        /// Opens the address in the default browser
        /// </summary>
        /// <param name="url">Address to open</param>
        public static void OpenUrlWithDefaultBrowser(string url)
        {
            Process.Start(url);
        }
    }
}
