using BaseLibS.Data;
using MsLib.Data.Protein;
using MsLib.Data.Sites;
using MsLib.Search;

namespace MaxQuantLibS.Base {
    /// <summary>
    /// The combined (all-runs) results as the table writers and the viewer see them.
    /// </summary>
    public interface ICombinedDataProvider {
        bool HasGeneNames { get; }
        bool HasProteinNames { get; }
        bool HasMsms { get; }
        bool IsCustomQuantification { get; }
        byte MaxMultiplicity { get; }
        char[] AllAas { get; }
        string[] AllVarMods { get; }
        EquatableArray<string>[] AllEnzymes { get; }
        LabelFreeQuantResult[] LabelFreeResult { get; }
        string[] GetInternalModifications();
        void ReadFileInfo();
    }
}
