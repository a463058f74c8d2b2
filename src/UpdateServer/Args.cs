/*
 * Each constant's value is its own name, so Args.CurrentVersion is the text "CurrentVersion"
 * exactly as it stands left of '=' in a Summary.txt line.
 */
namespace UpdateServer
{
    /// <summary>
    /// The keys of a package's Summary.txt.
    /// </summary>
    public static class Args
    {
        public const string AppID = "AppID";
        public const string ApplicationTitle = "ApplicationTitle";
        public const string Company = "Company";
        public const string About = "About";
        public const string WhatsNew = "WhatsNew";
        public const string CurrentVersion = "CurrentVersion";
        public const string Version = "Version";
        public const string LastUpdated = "LastUpdated";
    }
}
