/*
 * Declares a read-only getter for a list of comment strings.
 */
using System.Collections.Generic;

namespace Utils.Parsing.Reactome.Misc {
    public interface ICommentableItem {
        List<string> Comments { get; }
    }
}
