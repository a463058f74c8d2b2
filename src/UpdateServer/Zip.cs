/*
 * Fetches a versioned zip package from a web root or a folder, buffers all of it in memory and
 * extracts it. Progress and the outcome are reported through events. Callers get the result only
 * through Completed: any exception from fetching or extracting is caught and passed in its Error.
 * ProgressChanged fires on the calling thread during the read loop.
 */
using Ionic.Zip;
using System;
using System.IO;
using System.Net;

namespace UpdateServer
{
    public delegate void DownloadOrCopyDataCompletedEventHandler(object sender, DownloadOrCopyProgressCompletedArgs args);
    public delegate void DownloadOrCopyProgressChangedEventHandler(object sender, DownloadOrCopyProgressChangedArgs args);

    public class DownloadOrCopyProgressChangedArgs : EventArgs
    {
        public int ProgressPercentage { get; private set; }

        public DownloadOrCopyProgressChangedArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }
    }

    public class DownloadOrCopyProgressCompletedArgs : EventArgs
    {
        // null when the zip was fetched and extracted.
        public Exception Error { get; private set; }

        public DownloadOrCopyProgressCompletedArgs(Exception error)
        {
            Error = error;
        }
    }

    /// <summary>
    /// Fetches one version's zip from a package root, downloading it from a web root or copying it
    /// from a folder, and extracts it.
    /// </summary>
    public class Zip
    {
        public event DownloadOrCopyProgressChangedEventHandler ProgressChanged;
        public event DownloadOrCopyDataCompletedEventHandler Completed;

        // Fetches <projectRoot>/<version>.zip, extracts it into targetDir and raises Completed;
        // returns once that is done.
        public void DownloadOrCopyAndExtract(string projectRoot, int version, string targetDir)
        {
            Exception error = null;
            try
            {
                WebClient client = null;
                Stream source;
                long total = 0;
                if (CommonFunctions.IsWebRoot(projectRoot))
                {
                    client = new WebClient();
                    source = client.OpenRead(projectRoot.TrimEnd('/') + "/" + version + ".zip");
                    // If the Content-Length header is missing, total stays 0, so no progress is
                    // reported for that download.
                    long.TryParse(client.ResponseHeaders[HttpResponseHeader.ContentLength], out total);
                }
                else
                {
                    source = File.OpenRead(Path.Combine(projectRoot, version + ".zip"));
                    total = source.Length;
                }
                var data = new MemoryStream();
                // For folder roots client is null, and a using on a null client disposes nothing.
                using (client)
                using (source)
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        data.Write(buffer, 0, read);
                        // The percentage is based on the bytes buffered so far. For example, a
                        // total of 1,000,000 with 81,920 bytes read gives 8.
                        if (total > 0) ProgressChanged?.Invoke(this, new DownloadOrCopyProgressChangedArgs((int)(data.Length * 100 / total)));
                    }
                }
                // Writing left the buffer positioned at its end, so it is rewound for ZipFile to
                // read from the start.
                data.Position = 0;
                // Existing files in targetDir are overwritten without any prompt.
                using (var zip = ZipFile.Read(data))
                    zip.ExtractAll(targetDir, ExtractExistingFileAction.OverwriteSilently);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // Completed is raised exactly once, on success and on failure alike.
            Completed?.Invoke(this, new DownloadOrCopyProgressCompletedArgs(error));
        }
    }
}
