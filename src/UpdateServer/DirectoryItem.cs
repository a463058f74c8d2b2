/*
 * A folder entry whose size is the total byte length of every file beneath it, at any depth, or
 * zero when the folder is absent.
 */
using System.IO;
using System.Linq;

namespace UpdateServer
{
    public class DirectoryItem : FSEntry
    {
        public DirectoryItem(string absolutePath, string relativePath)
        {
            AbsolutePath = absolutePath;
            RelativePath = relativePath;
        }

        public override long getSize()
        {
            if (!Directory.Exists(AbsolutePath)) return 0;
            return new DirectoryInfo(AbsolutePath).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
    }
}
