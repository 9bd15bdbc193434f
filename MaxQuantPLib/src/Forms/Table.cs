/*
 * Lists result tables with explicit numbers from 0 to 13. Each member therefore keeps the same
 * integer value even if members are reordered or new ones are inserted.
 */
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Param;
using MaxQuantLib;
using MaxQuantPLib.MaxQb;

namespace MaxQuantPLib.Forms
{
    public enum Table
    {
        MsScans = 0,
        MsmsScans = 1,
        Ms3Scans = 2,
        ProteinGroups = 3,
        Peptides = 4,
        ModSpecPeptides = 5,
        Evidence = 6,
        Msms = 7,
        Site = 8,
        AllFeatures = 9,
        MatchedFeatures = 10,
        Summary = 11,
        Parameters = 12,
        MzRange = 13
    }
}
