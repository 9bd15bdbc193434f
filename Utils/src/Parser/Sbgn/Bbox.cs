namespace Utils.Parser.Sbgn
{
    /// <summary>
    /// Bbox is the object to model SBGN bounding boxes.
    /// </summary>
    public class Bbox
    {
        /// <summary>
        /// The parser rounds these from the file's decimal values with Convert.ToInt32, so a half
        /// rounds to even.
        /// </summary>
        public int X { get; set; }

        public int Y { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
