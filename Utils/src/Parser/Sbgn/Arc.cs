namespace Utils.Parser.Sbgn
{
    /// <summary>
    /// Arc is the object to model SBGN arcs.
    /// </summary>
    public class Arc
    {
        public ArcType ArcType { get; set; }

        public Glyph Glyph { get; set; }

        public Point Start { get; set; }

        public Point End { get; set; }

        /// <summary>
        /// Source and target keep the raw id strings from the file; the parser does not resolve
        /// them to objects.
        /// </summary>
        public string ArcSource { get; set; }

        public string ArcTarget { get; set; }
    }
}
