/*
 * Starts the program in one of four ways, picked from key/value command-line pairs: the package
 * window for a root, an offline install or uninstall through AppIcon, or a direct uninstall that
 * deletes a folder and a registry key from the given values. Any other combination shows the usage
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace UpdateServer
{
    static class Program
    {
        const string Usage = "Usage:\r\n"
            + "  UpdateServer.exe projectroot <root>\r\n"
            + "  UpdateServer.exe mode install projectroot <root>\r\n"
            + "  UpdateServer.exe mode uninstall projectroot <root>\r\n"
            + "  UpdateServer.exe mode uninstall appid <id> adminmode <true|false> isntallationroot <folder>\r\n"
            + "<root> is the web address or the folder that holds the package's Summary.txt.";

        /// <summary>
        /// The arguments are key / value pairs, as AppIcon passes them when it starts this program.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            Application.EnableVisualStyles();

            var arg = new Dictionary<string, string>();
            // Arguments are read two at a time. Keys are lowercased and values kept as given; a
            // trailing unpaired argument is ignored, and a repeated key keeps its last value.
            // Example: "Mode install ProjectRoot C:\pkg" gives mode=install and
            // projectroot=C:\pkg.
            for (int i = 0; i + 1 < args.Length; i += 2)
                arg[args[i].ToLower()] = args[i + 1];
            string mode, root;
            arg.TryGetValue("mode", out mode);
            arg.TryGetValue("projectroot", out root);

            // Mode values compare case-sensitively, so "Install" falls through to the usage text.
            // When both a root and an appid are given, the uninstall-by-root branch wins.
            if (mode == null && root != null)
                ShowWindow(root);
            else if (mode == "install" && root != null)
                new AppIcon(root).InvokeOfflineInstallation();
            else if (mode == "uninstall" && root != null)
                new AppIcon(root).InvokeUninstallation();
            else if (mode == "uninstall" && arg.ContainsKey("appid") && arg.ContainsKey("adminmode") && arg.ContainsKey("isntallationroot"))
                Uninstall(arg["appid"], arg["adminmode"].ToLower() == "true", arg["isntallationroot"]);
            else
                MessageBox.Show(Usage, "UpdateServer");
        }

        // The main window: the package's details, captioned with its title once they are read.
        static void ShowWindow(string root)
        {
            var icon = new AppIcon(root);
            var window = new Form();
            // The window takes the control's own size before the control is docked to fill it.
            window.ClientSize = icon.Size;
            icon.Dock = DockStyle.Fill;
            window.Controls.Add(icon);
            icon.OnDetailsUpdated += (s, e) => window.Text = icon.Title;
            Application.Run(window);
        }

        // What AppIcon's Uninstall button starts: removes the installed folder and the registry key
        // that records it.
        static void Uninstall(string appID, bool adminMode, string installationRoot)
        {
            if (Directory.Exists(installationRoot))
                Directory.Delete(installationRoot, true);
            // Passing false makes an already missing key no error.
            if (adminMode)
                Registry.LocalMachine.DeleteSubKeyTree(Installer.AllUsersKey + appID, false);
            else
                Registry.CurrentUser.DeleteSubKeyTree(Installer.ThisUserKey + appID, false);
        }
    }
}
