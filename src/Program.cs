/*
 * Lets each signed-in user run only one copy of the app. A named mutex blocks a second copy, then
 * the code creates the local data folder, checks for the WebView2 runtime and runs the main window
 * on that folder. A missing runtime brings an offer to open the download page, and any other
 * startup failure shows an error box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ClosingLantern
{
    static class Program
    {
        internal const string Version = "0.2.0";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Closing Lantern");
            bool created;
            // The Local\ prefix limits the mutex to this session, and the user's SID keeps
            // different accounts from blocking each other.
            string mutexName = @"Local\ClosingLantern-Desktop-" + WindowsIdentity.GetCurrent().User.Value;
            using (Mutex single = new Mutex(true, mutexName, out created))
            {
                if (!created)
                {
                    MessageBox.Show("Closing Lantern is already open on this desktop. Switch back to it with Alt+Tab.", "Closing Lantern");
                    return;
                }
                try
                {
                    // Does nothing if the folder already exists.
                    Directory.CreateDirectory(dataDirectory);
                    // The returned version is ignored; the call only makes a missing runtime throw
                    // before the window is built.
                    CoreWebView2Environment.GetAvailableBrowserVersionString(null);
                    using (DesktopWindow window = new DesktopWindow(dataDirectory))
                        Application.Run(window);
                }
                catch (Exception exception)
                {
                    if (exception is WebView2RuntimeNotFoundException)
                    {
                        if (MessageBox.Show("Install the Microsoft Edge WebView2 Runtime to open Closing Lantern. Visit Microsoft's download page?", "Missing Windows component", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            Process.Start("https://developer.microsoft.com/microsoft-edge/webview2/");
                    }
                    else MessageBox.Show("The app could not start. Check the installation and your Windows profile, then try again. Your records have not been reset.", "Closing Lantern", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
