/*
 * Declares a getter-only list of synonym strings.
 */
using System.Collections.Generic;

namespace Utils.Parsing.Reactome.Misc {
    public interface ISynonymsItem {
        List<string> Synonyms { get; }
    }
}
