namespace Utils.Parser.Sbgn
{
    /// <summary>
    /// The point object models points, most notably used on SBGN arcs.
    /// </summary>
    public class Point
    {
        /// <summary>
        /// Whole numbers rounded from the decimal start or end values of an arc.
        /// </summary>
        public int X { get; set; }

        public int Y { get; set; }
    }
}
