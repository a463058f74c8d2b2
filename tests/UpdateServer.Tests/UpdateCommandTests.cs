/*
 * Tests UpdateCommand.Parse and Serialize, and CommonFunctions.getParamFromSummary. Each test
 * instance gets a fresh temporary folder holding app.txt with the content app, and lines that
 * carry an MD5 are checked against that file. Dispose deletes the folder again.
 */
using System;
using System.IO;
using Xunit;

namespace UpdateServer.Tests
{
    public class UpdateCommandTests : IDisposable
    {
        private string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public UpdateCommandTests()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "app.txt"), "app");
        }

        [Theory]
        [InlineData("rmdir old")]
        [InlineData("rmfile 0123 old/file.txt")]
        [InlineData("dshortcut {0} My%20App%3D2 app.txt")]
        [InlineData("copy {0} app.txt")]
        [InlineData("execute Installation x64 admin {0} app.txt")]
        [InlineData("execute Default x86 user {0} app.txt")]
        [InlineData("execute Open Any user URL http://127.0.0.1/page")]
        [InlineData("execute URL Any user URL http://127.0.0.1/page")]
        [InlineData("mkdir new")]
        [InlineData("Version = 3")]
        public void EveryCommandLineSerializesBackToItself(string line)
        {
            // {0} becomes the MD5 of app, so the copy, dshortcut and execute lines match app.txt;
            // the escaped %20 and %3D must come back unchanged.
            line = string.Format(line, TestPackage.Md5("app"));
            Assert.Equal(line, UpdateCommand.Parse(line, dir).Serialize());
        }

        [Fact]
        public void ACopyWithTheWrongMd5IsRefused()
        {
            // Parse is expected to throw a plain Exception with exactly this message when the hash
            // differs from the file's.
            Assert.Equal("Mismatching MD5", Assert.Throws<Exception>(() => UpdateCommand.Parse("copy " + TestPackage.Md5("other") + " app.txt", dir)).Message);
        }

        [Theory]
        [InlineData("copy 0123 ../app.txt")]
        [InlineData("mkdir /etc/new")]
        public void APathOutsideTheUpdateFolderIsRefused(string line)
        {
            // The path error is the one reported, even though 0123 could not match any file's MD5;
            // ../ escapes by climbing, /etc/new by being rooted.
            Assert.StartsWith("Path outside of the update folder", Assert.Throws<Exception>(() => UpdateCommand.Parse(line, dir)).Message);
        }

        [Fact]
        public void GetParamFromSummaryFallsBack()
        {
            var summary = "About=a=b\r\nVersion=3\r\n";
            // Only the first = separates key from value, so About=a=b yields a=b.
            Assert.Equal("a=b", CommonFunctions.getParamFromSummary(summary, Args.About, "--"));
            // The summary has no CurrentVersion key, so the fallback is returned, which is the
            // Version value 3.
            Assert.Equal("3", CommonFunctions.getParamFromSummary(summary, Args.CurrentVersion, CommonFunctions.getParamFromSummary(summary, Args.Version, "--")));
        }

        public void Dispose()
        {
            // The recursive delete also removes anything a test created inside the folder.
            Directory.Delete(dir, true);
        }
    }
}
