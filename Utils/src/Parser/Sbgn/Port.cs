namespace Utils.Parser.Sbgn
{
    /// <summary>
    /// Port is the object to model SBGN points that arcs target.
    /// </summary>
    public class Port
    {
        /// <summary>
        /// Rounded from the file's decimals; only top-level glyphs receive ports.
        /// </summary>
        public int X { get; set; }

        public int Y { get; set; }

        public string Id { get; set; }
    }
}
