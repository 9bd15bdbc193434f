/*
 * Declares a getter-only list of cross-reference strings.
 */
using System.Collections.Generic;

namespace Utils.Parsing.Reactome.Misc {
    public interface IXrefItem {
        List<string> Xrefs { get; }
    }
}
