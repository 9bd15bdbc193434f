namespace Utils.Parser.Sbgn
{
    /// <summary>
    /// Label is the object to model SBGN labels.
    /// </summary>
    public class Label
    {
        /// <summary>
        /// What is said in this Label
        /// </summary>
        public string text { get; }

        /// <summary>
        /// Bounding box of this Label, represents size and shape of this Glyph
        /// </summary>
        public Bbox bbox { get; }

        /// <summary>
        /// The parser never calls this constructor.
        /// </summary>
        public Label(string Text, Bbox Bbox)
        {
            text = Text;
            bbox = Bbox;
        }

        /// <summary>
        /// The parser uses this for every label, so bbox is always null on parsed labels.
        /// </summary>
        public Label(string Text)
        {
            text = Text;
        }
    }
}
