using System.Collections.Generic;

namespace Utils.Parser.Sbgn
{
    /// <summary>
    /// The SBGN model object models the entire processing network.
    /// </summary>
    public class SbgnModel
    {
        public string Name { get; set; }

        /// <summary>
        /// Both lists are created when the map element is read, and stay null if there is none.
        /// </summary>
        public List<Glyph> Glyphs { get; set; }

        public List<Arc> Arcs { get; set; }
    }
}
