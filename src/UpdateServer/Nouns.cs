namespace UpdateServer
{
    /// <summary>
    /// Fixed words shared by the package window and the update scripts.
    /// </summary>
    public static class Nouns
    {
        public const string Unknown = "Unknown";
        public const string InstallationType_Install = "Install";
        public const string InstallationType_Update = "Update";

        // Escapes for '=' and ' ' inside a dshortcut line's shortcut name.
        public const string Equal = "%3D";
        public const string Space = "%20";
    }
}
