/*
 * Stands for one file on disk, whose size is read from disk, or 0 when the file is missing, and
 * whose MD5 is computed from the file until a value is assigned.
 */
using System.IO;

namespace UpdateServer
{
    public class FileItem : FSEntry
    {
        private string md5;

        public FileItem(string absolutePath, string relativePath)
        {
            AbsolutePath = absolutePath;
            RelativePath = relativePath;
        }

        // The file's own hash until a script sets the one it expects.
        public override string MD5
        {
            // The file is hashed again on every read until a value is set; setting null brings
            // back hashing.
            get { return md5 ?? CommonFunctions.ComputeFileHashString(AbsolutePath); }
            set { md5 = value; }
        }

        public override long getSize()
        {
            return File.Exists(AbsolutePath) ? new FileInfo(AbsolutePath).Length : 0;
        }
    }
}
