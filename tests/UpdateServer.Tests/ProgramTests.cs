/*
 * Checks that the built program, run as a separate uninstall process after the wizard has
 * installed a one-file package, deletes the install folder and both registry keys. It then checks
 * that a newly opened AppIcon treats the app as not installed. The theory covers both the
 * all-users and the this-user install.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace UpdateServer.Tests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheUninstallWorkerRemovesTheFolderAndTheKey(bool adminMode)
        {
            using (var package = new TestPackage())
            {
                package.AddVersion(1, "readme.txt", "readme v1");
                package.RunWizard(package.Open(), adminMode);
                var app = package.Open();

                // The program started again, as AppIcon's Uninstall button starts it.
                var worker = new ProcessStartInfo(typeof(Program).Assembly.Location, "mode uninstall appid \"" + app.AppID + "\" adminmode " + (app.InstalledByAdmin ? "true" : "false") + " isntallationroot \"" + app.updateRoot + "\"");
                worker.UseShellExecute = true;
                // WaitForExit blocks until the worker process ends, so the assertions below see
                // its finished work rather than racing it.
                Process.Start(worker).WaitForExit();

                Assert.False(Directory.Exists(package.InstallDir));
                Assert.Null(Registry.LocalMachine.OpenSubKey(Installer.AllUsersKey + package.AppID));
                Assert.Null(Registry.CurrentUser.OpenSubKey(Installer.ThisUserKey + package.AppID));
                var again = package.Open();
                // The Install caption on installB shows that the fresh AppIcon finds no
                // installation left to update.
                Assert.Equal("Install", TestPackage.Find(again, "installB").Text);
                Assert.False(again.InstalledByAdmin);
            }
        }
    }
}
