/*
 * Exercises the install wizard and package reading end to end on a temporary package. Each test
 * adds numbered versions, runs the wizard, and checks the installed files, the
 * PackageUpdates/Summary.txt copy, the registry key and the install button's text on a fresh open.
 * Other tests cover a missing version, an unreadable root, a non-numeric version and a web root
 * served by a local HttpListener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace UpdateServer.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The test runs once per hive: false writes under HKCU, true under HKLM.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InstallAppliesEveryVersionAndRecordsTheChoice(bool allUsers)
        {
            using (var package = new TestPackage())
            {
                package.AddVersion(1, "bin/app.txt", "app v1");
                package.AddVersion(2, "readme.txt", "readme v2");
                var app = package.Open();
                Assert.Equal("Install", TestPackage.Find(app, "installB").Text);

                // This matches the success text InstallProgressStep builds, "... is installed in
                // ...".
                Assert.Contains("is installed", package.RunWizard(app, allUsers));

                // Version 1's file survives version 2, because each version is applied on top of
                // the same folder rather than replacing it.
                Assert.Equal("app v1", package.Installed("bin/app.txt"));
                Assert.Equal("readme v2", package.Installed("readme.txt"));
                Assert.Equal(app.ProjectSummary, package.Installed("PackageUpdates/Summary.txt"));
                // Only the hive matching the choice may hold the key, with Path set to the install
                // folder.
                var chosen = allUsers ? Registry.LocalMachine.OpenSubKey(Installer.AllUsersKey + package.AppID) : Registry.CurrentUser.OpenSubKey(Installer.ThisUserKey + package.AppID);
                var other = allUsers ? Registry.CurrentUser.OpenSubKey(Installer.ThisUserKey + package.AppID) : Registry.LocalMachine.OpenSubKey(Installer.AllUsersKey + package.AppID);
                Assert.Equal(package.InstallDir, chosen.GetValue("Path"));
                Assert.Null(other);
                // A fresh open reads the recorded install, and InstalledByAdmin reflects which
                // hive was written.
                var again = package.Open();
                Assert.Equal("Latest version installed", TestPackage.Find(again, "installB").Text);
                Assert.Equal(allUsers, again.InstalledByAdmin);
            }
        }

        [Fact]
        public void UpdateAppliesOnlyTheNewerVersions()
        {
            using (var package = new TestPackage())
            {
                package.AddVersion(1, "readme.txt", "readme v1");
                package.RunWizard(package.Open(), false);
                package.AddVersion(2, "notes.txt", "notes v2");
                // An update from curVersion 1 to latestVersion 2 fetches only version 2, so
                // removing version 1's archive must not matter.
                File.Delete(Path.Combine(package.Root, "1.zip"));   // fetching version 1 again would fail
                var app = package.Open();
                Assert.Equal("Update from v1 to v2", TestPackage.Find(app, "installB").Text);

                Assert.Contains("is installed", package.RunWizard(app, false));

                Assert.Equal("notes v2", package.Installed("notes.txt"));
                Assert.Equal("Latest version installed", TestPackage.Find(package.Open(), "installB").Text);
            }
        }

        [Fact]
        public void RepairAppliesEveryVersionAgain()
        {
            using (var package = new TestPackage())
            {
                package.AddVersion(1, "bin/app.txt", "app v1");
                package.AddVersion(2, "readme.txt", "readme v2");
                package.RunWizard(package.Open(), true);
                File.Delete(Path.Combine(package.InstallDir, "bin/app.txt"));
                // Lowering curVersion to 0 makes the loop run versions 1 and 2 again, restoring
                // the deleted file.
                var app = package.Open();
                app.curVersion = 0;   // what the Repair button sets before it opens the wizard

                Assert.Contains("is installed", package.RunWizard(app, true));

                Assert.Equal("app v1", package.Installed("bin/app.txt"));
            }
        }

        [Fact]
        public void AMissingVersionFailsTheInstallWithoutRecordingIt()
        {
            using (var package = new TestPackage())
            {
                package.AddVersion(2, "readme.txt", "readme v2");

                // Only version 2 exists, but a fresh install starts at version 1, so the first
                // fetch fails.
                Assert.Contains("The installation failed", package.RunWizard(package.Open(), false));

                // The failure is thrown before the registry write, so no key is left behind.
                Assert.Null(Registry.CurrentUser.OpenSubKey(Installer.ThisUserKey + package.AppID));
            }
        }

        [Fact]
        public void AnEmptyInstallFolderKeepsNextOff()
        {
            using (var package = new TestPackage())
            {
                package.AddVersion(1, "readme.txt", "readme v1");
                // Start is called directly on a form that is never shown.
                var installer = new Installer();
                installer.app = package.Open();
                installer.Start();
                var path = TestPackage.Find(installer, "pathT");
                var next = TestPackage.Find(installer, "nextB");
                // The default path under LocalApplicationData is not blank, so Next starts
                // enabled.
                Assert.True(next.Enabled);

                // A path of only spaces trims to empty and turns Next off.
                path.Text = " ";
                Assert.False(next.Enabled);
                path.Text = package.InstallDir;
                Assert.True(next.Enabled);
            }
        }

        [Fact]
        public void ARootThatCannotBeReadLeavesInstallOff()
        {
            // A random folder name that cannot exist; the button is polled until it goes off.
            var install = TestPackage.Find(new AppIcon("C:/missing" + Guid.NewGuid().ToString("N")), "installB");
            TestPackage.WaitFor(() => !install.Enabled);
        }

        [Fact]
        public void AVersionThatIsNoNumberStillLetsTheDetailsLoad()
        {
            using (var package = new TestPackage())
            {
                // CurrentVersion "latest" is not a number, yet the title must still load.
                File.WriteAllText(Path.Combine(package.Root, "Summary.txt"), "AppID=" + package.AppID + "\nApplicationTitle=Test App\nCurrentVersion=latest\n");

                Assert.Equal("Test App", package.Open().Title);
            }
        }

        [Fact]
        public void AWebRootIsReadAndFetchedLikeAFolder()
        {
            using (var package = new TestPackage())
            {
                package.AddVersion(1, "readme.txt", "readme v1");
                // Binding port 0 on loopback picks a free port; the listener is stopped so
                // HttpListener can claim that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                var iconFetches = 0;
                var server = new HttpListener();
                server.Prefixes.Add(url);
                server.Start();
                // Serves files from the package folder by request path, returns an empty 404 for
                // anything missing, and counts Icon.png requests.
                new Thread(() =>
                {
                    while (server.IsListening)
                    {
                        var context = server.GetContext();
                        if (context.Request.Url.AbsolutePath.EndsWith("Icon.png")) Interlocked.Increment(ref iconFetches);
                        var file = Path.Combine(package.Root, context.Request.Url.AbsolutePath.Substring(1));
                        var data = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                        context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                        context.Response.ContentLength64 = data.Length;
                        context.Response.OutputStream.Write(data, 0, data.Length);
                        context.Response.Close();
                    }
                }) { IsBackground = true }.Start();
                var target = package.InstallDir;

                Assert.Contains("CurrentVersion=1", CommonFunctions.getProjectSummary(url));
                // Preset to a non-null value, so a Completed event that never fires fails
                // Assert.Null.
                Exception error = new Exception("not completed");
                var zip = new Zip();
                zip.Completed += (s, e) => error = e.Error;
                // Extracting straight into InstallDir lets Installed read the result.
                zip.DownloadOrCopyAndExtract(url, 1, target);

                Assert.Null(error);
                Assert.Equal("readme v1", package.Installed("readme.txt"));
                // No Icon.png exists, so the server answers 404 and getIcon returns null.
                Assert.Null(CommonFunctions.getIcon(url));

                var app = new AppIcon(url);   // no window handle yet, so its details wait to be handed over
                // A count above one shows the root's icon was asked for more than once while the
                // details wait.
                TestPackage.WaitFor(() => iconFetches > 1);
                app.Dispose();
                // The pause lets any request already in flight finish before the baseline count is
                // taken.
                Thread.Sleep(100);
                var fetches = iconFetches;
                Thread.Sleep(300);
                Assert.Equal(fetches, iconFetches);   // disposed before its details came, it stops asking
                server.Stop();
            }
        }
    }
}
