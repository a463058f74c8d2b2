/*
 * Installs packages whose update scripts hold dshortcut and execute lines, and checks their
 * effects on disk. A desktop shortcut must appear only for the line whose MD5 matches the
 * installed file. An executable must run only for lines whose platform fits this machine and whose
 * MD5 matches. Each test wraps a TestPackage, so its folders and registry keys go away on dispose.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using Xunit;

namespace UpdateServer.Tests
{
    public class ShortcutAndExecuteTests
    {
        [Fact]
        public void AShortcutNamesTheInstalledFileOnlyWhenItsMd5Matches()
        {
            using (var package = new TestPackage())
            {
                // The AppID suffix keeps each run's desktop links distinct, and the spaces are
                // written as Nouns.Space in the script lines because a space separates a line's
                // fields.
                var name = "Link " + package.AppID;
                var skipped = "Skipped " + package.AppID;
                package.AddVersion(1, "app.txt", "app",
                    "dshortcut " + TestPackage.Md5("app") + " " + name.Replace(" ", Nouns.Space) + " app.txt",
                    "dshortcut " + TestPackage.Md5("other") + " " + skipped.Replace(" ", Nouns.Space) + " app.txt");

                package.RunWizard(package.Open(), false);

                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var link = Path.Combine(desktop, name + ".lnk");
                // The link file is read as plain text and must contain a TargetPath entry naming
                // the copy in the install folder; the link is then deleted here, since the
                // package's Dispose does not touch the desktop.
                Assert.Contains("TargetPath=" + Path.Combine(package.InstallDir, "app.txt"), File.ReadAllText(link));
                Assert.False(File.Exists(Path.Combine(desktop, skipped + ".lnk")));
                File.Delete(link);
            }
        }

        [Fact]
        public void AnInstallationRunsAndIsWaitedForOnlyOnItsPlatformAndWithItsMd5()
        {
            using (var package = new TestPackage())
            {
                // A program that notes each of its runs in the folder it is installed in.
                var tool = Path.GetFullPath(package.Root + "-tool.exe");
                var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = tool };
                // The tool sleeps 300 ms before appending a line beside itself, so the final count
                // of two only holds if each run is waited for before the next starts.
                new CSharpCodeProvider().CompileAssemblyFromSource(options, "class Tool { static void Main() { System.Threading.Thread.Sleep(300); System.IO.File.AppendAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"/runs.txt\", \"ran\\n\"); } }");
                var md5 = CommonFunctions.ComputeFileHashString(tool);
                // When InternalCheckIsWow64 returns true this is x64 and the other platform is
                // x86; otherwise the two are swapped.
                var thisPlatform = CommonFunctions.InternalCheckIsWow64() ? "x64" : "x86";
                var otherPlatform = CommonFunctions.InternalCheckIsWow64() ? "x86" : "x64";
                package.AddVersion(1, "tool.exe", File.ReadAllBytes(tool),
                    "execute Installation Any user " + md5 + " tool.exe",
                    "execute Installation " + thisPlatform + " user " + md5 + " tool.exe",
                    "execute Installation " + otherPlatform + " user " + md5 + " tool.exe",
                    "execute Installation Any user " + TestPackage.Md5("other") + " tool.exe");
                // Only the compiled file is removed; the package already holds its bytes.
                File.Delete(tool);

                package.RunWizard(package.Open(), false);

                // Of the four execute lines, Any and this platform with the right MD5 run; the
                // other platform and the wrong MD5 are skipped, giving two lines.
                Assert.Equal(2, File.ReadAllLines(Path.Combine(package.InstallDir, "runs.txt")).Length);
            }
        }
    }
}
