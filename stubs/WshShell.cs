// Stand-in for Windows Script Host's WshShell (COM), which this machine lacks. A shortcut is saved
// as a small text file at its FullName naming its TargetPath and Description.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new Shortcut(pathLink);
        }

        private class Shortcut : IWshShortcut
        {
            public Shortcut(string fullName)
            {
                FullName = fullName;
            }

            public string FullName { get; private set; }
            public string Description { get; set; }
            public string TargetPath { get; set; }

            void IWshShortcut._VtblGap1_2() { }
            void IWshShortcut._VtblGap2_5() { }
            void IWshShortcut._VtblGap3_5() { }

            public void Save()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FullName));
                File.WriteAllText(FullName, "TargetPath=" + TargetPath + "\nDescription=" + Description + "\n");
            }
        }
    }
}
