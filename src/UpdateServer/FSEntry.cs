namespace UpdateServer
{
    /// <summary>
    /// A file, folder or web address that an update command acts on.
    /// </summary>
    public abstract class FSEntry
    {
        public string AbsolutePath { get; protected set; }
        public string RelativePath { get; protected set; }
        public virtual string MD5 { get; set; }
        public abstract long getSize();
    }
}
