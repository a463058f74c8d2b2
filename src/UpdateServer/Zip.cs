using Ionic.Zip;

namespace UpdateServer
{
    public delegate void DownloadOrCopyDataCompletedEventHandler(object sender, DownloadOrCopyProgressCompletedArgs args);
    public delegate void DownloadOrCopyProgressChangedEventHandler(object sender, DownloadOrCopyProgressChangedArgs args);
}
