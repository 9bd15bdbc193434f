/*
 * Enumerates three element kinds, Glyph, Arc and ArcGroup, with values 0 to 2.
 */
namespace Utils.Parsing.Sbgn {
    public enum SbgnType {
        Glyph,
        Arc,
        ArcGroup
    }
}
