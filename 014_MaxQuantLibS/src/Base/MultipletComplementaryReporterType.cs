using MsLib.Util;

namespace MaxQuantLibS.Base {
    /// <summary>
    /// The complementary reporter setting of a multiplet's parameter group as the table writers
    /// test it: NotSet is the value of groups that quantify no complementary reporter ions.
    /// </summary>
    public static class MultipletComplementaryReporterType {
        public const ComplementaryReporterType NotSet = ComplementaryReporterType.None;
    }
}
