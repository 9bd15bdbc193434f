namespace Utils.Parser
{
    /// <summary>
    /// Leading bytes that identify the file formats read and written here.
    /// </summary>
    public static class MagicSet
    {
        /// <summary>
        /// Gzip member header: ID1, ID2 and the deflate method. Every BGZF block starts with it.
        /// GenomeBioMap has the same length, which its reader relies on.
        /// </summary>
        public static readonly byte[] Gzip = { 0x1f, 0x8b, 0x08 };

        /// <summary>
        /// The empty BGZF block that ends a BGZF file.
        /// </summary>
        public static readonly byte[] BgzfEof =
        {
            0x1f, 0x8b, 0x08, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0xff, 0x06, 0x00, 0x42, 0x43,
            0x02, 0x00, 0x1b, 0x00, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        public static readonly byte[] Bam = { (byte)'B', (byte)'A', (byte)'M', 1 };
        public static readonly byte[] Bai = { (byte)'B', (byte)'A', (byte)'I', 1 };
        public static readonly byte[] Tabix = { (byte)'T', (byte)'B', (byte)'I', 1 };
        public static readonly byte[] FastaBinary = { (byte)'F', (byte)'A', (byte)'B', 1 };
        public static readonly byte[] GenomeBioMap = { (byte)'G', (byte)'B', (byte)'M' };
        public static readonly byte[] Positions = { (byte)'P', (byte)'O', (byte)'S', 1 };
    }
}
