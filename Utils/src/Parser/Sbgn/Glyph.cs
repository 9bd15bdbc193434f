using System.Collections.Generic;

namespace Utils.Parser.Sbgn
{
    /// <summary>
    /// Glyph is the object to model SBGN glyphs.
    /// </summary>
    public class Glyph
    {
        /// <summary>
        /// Type of Glyph
        /// </summary>
        public GlyphType GlyphType { get; set; }

        /// <summary>
        /// The parser sets 1 on top-level glyphs; nested glyphs keep 0, and their Ports and
        /// InternalGlyphs stay null unless a child glyph creates the latter.
        /// </summary>
        public int CompartmentOrder { get; set; }

        /// <summary>
        /// Copied as read from the id attribute; duplicate ids are not rejected.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Bounding box of Glyph, representing its shape
        /// </summary>
        public Bbox Bbox { get; set; }

        /// <summary>
        /// Label an a Glyph, display its name, id
        /// </summary>
        public Label Label { get; set; }

        /// <summary>
        /// Does this Glyph have SubGlyphs?
        /// </summary>
        public bool HasSubGlyphs { get; set; }

        /// <summary>
        ///   <para>
        /// List of Glyphs contained within another glyph.
        /// </para>
        /// </summary>
        public List<Glyph> InternalGlyphs { get; set; }

        /// <summary>
        ///   <para>
        /// These are ports for arcs.
        /// </para>
        /// </summary>
        public List<Port> Ports { get; set; }

        /// <summary>
        ///   <para>
        /// Is this Glyph meant to modify the action of another Glyph?
        /// </para>
        /// </summary>
        public bool HasState { get; set; }

        /// <summary>
        ///   <para>
        /// Contains the effect of the Glyph on another Glyph.
        /// </para>
        /// </summary>
        public string State { get; set; }

        /// <summary>
        ///   <para>
        /// The direction is which the Glyph is facing in the SBGN network.
        /// </para>
        /// </summary>
        public string Orientation { get; set; }
    }
}
