using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateServer.Tests
{
    /// <summary>
    /// A package root made for one test, in a folder named C: in the working directory so that
    /// AppIcon takes it for a drive root and reads it on its own thread; and the wizard run on it
    /// the way the buttons drive it.
    /// </summary>
    class TestPackage : IDisposable
    {
        public readonly string AppID = "Test" + Guid.NewGuid().ToString("N");
        public readonly string Root, InstallDir;

        public TestPackage()
        {
            Root = "C:/" + AppID;
            InstallDir = Path.GetFullPath(Root + "-installed");
            Directory.CreateDirectory(Root);
        }

        public static string Md5(string content)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(content)).Select(b => b.ToString("x2")));
        }

        public void AddVersion(int version, string file, string content, params string[] lines)
        {
            AddVersion(version, file, Encoding.UTF8.GetBytes(content), lines);
        }

        // Publishes <version>.zip, whose script copies file and then runs the given lines.
        public void AddVersion(int version, string file, byte[] content, params string[] lines)
        {
            using (var zip = new ZipFile())
            using (var md5 = MD5.Create())
            {
                zip.AddEntry(file, content);
                var hash = string.Concat(md5.ComputeHash(content).Select(b => b.ToString("x2")));
                var script = new[] { "Version = " + version, "copy " + hash + " " + file }.Concat(lines);
                zip.AddEntry("UpdateScript.txt", string.Join("\r\n", script));
                zip.Save(Path.Combine(Root, version + ".zip"));
            }
            File.WriteAllText(Path.Combine(Root, "Summary.txt"), "AppID=" + AppID + "\nApplicationTitle=Test App\nCompany=Tests\nCurrentVersion=" + version + "\n");
        }

        public string Installed(string file)
        {
            return File.ReadAllText(Path.Combine(InstallDir, file));
        }

        public AppIcon Open()
        {
            var app = new AppIcon(Root);
            WaitFor(() => app.Enabled);
            return app;
        }

        // Runs the wizard to its end and returns what its last step says.
        public string RunWizard(AppIcon app, bool allUsers)
        {
            var installer = new Installer();
            installer.app = app;
            installer.Start();
            if (app.InstallationType == Nouns.InstallationType_Install)
            {
                Find(installer, "pathT").Text = InstallDir;
                ((CheckBox)Find(installer, "allUsersC")).Checked = allUsers;
                installer.GoNext();
            }
            var next = Find(installer, "nextB");
            WaitFor(() => next.Enabled);
            return Find(installer, "statusL").Text;
        }

        public static Control Find(Control parent, string name)
        {
            return parent.Controls.Find(name, true).Single();
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 1500 && !condition(); i++) Thread.Sleep(20);
            Assert.True(condition(), "timed out");
        }

        public void Dispose()
        {
            foreach (var dir in new[] { Root, InstallDir })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Registry.LocalMachine.DeleteSubKeyTree(Installer.AllUsersKey + AppID, false);
            Registry.CurrentUser.DeleteSubKeyTree(Installer.ThisUserKey + AppID, false);
        }
    }
}
