/*
 * Reads a package root, which is either an http(s) address or a local folder, to get its
 * Summary.txt text, a key's value from that text, or its Icon.png as an image. It also hashes a
 * file's bytes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;

namespace UpdateServer
{
    public static class CommonFunctions
    {
        /// <summary>
        /// True for a root on a web server; any other root is a folder.
        /// </summary>
        public static bool IsWebRoot(string projectRoot)
        {
            return projectRoot.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || projectRoot.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits on both line-break characters, so "\r\n" files work, and splits each line at the
        /// first '=' only. Keys are trimmed and compared case-sensitively, and the first matching
        /// line wins. Example: "Version = 3=b" looked up as Version gives "3=b"; no matching line
        /// gives fallback.
        /// </summary>
        public static string getParamFromSummary(string summary, string param, string fallback)
        {
            foreach (var line in summary.Split(new Char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var sp = line.Split(new Char[] { '=' }, 2);
                if (sp.Length == 2 && sp[0].Trim() == param) return sp[1].Trim();
            }
            return fallback;
        }

        public static string getProjectSummary(string projectRoot)
        {
            if (IsWebRoot(projectRoot))
                using (var client = new WebClient())
                    return client.DownloadString(projectRoot.TrimEnd('/') + "/Summary.txt");
            return File.ReadAllText(Path.Combine(projectRoot, "Summary.txt"));
        }

        public static Image getIcon(string projectRoot)
        {
            // Any failure, such as a missing file, a failed download or bytes that are not an
            // image, yields null instead of an exception.
            try
            {
                byte[] data;
                if (IsWebRoot(projectRoot))
                    using (var client = new WebClient())
                        data = client.DownloadData(projectRoot.TrimEnd('/') + "/Icon.png");
                else
                    data = File.ReadAllBytes(Path.Combine(projectRoot, "Icon.png"));
                // The stream stays open for as long as the image lives, as Image.FromStream needs.
                return Image.FromStream(new MemoryStream(data));
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns 32 lowercase hex characters, two for each byte of the 16-byte MD5 digest of the
        /// whole file.
        /// </summary>
        public static string ComputeFileHashString(string path)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
        }

        public static bool InternalCheckIsWow64()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
