/*
 * An entry for a web address: both paths hold the address, and its size is zero.
 */
namespace UpdateServer
{
    public class URLItem : FSEntry
    {
        public URLItem(string url)
        {
            AbsolutePath = url;
            RelativePath = url;
        }

        public override long getSize()
        {
            return 0;
        }
    }
}
