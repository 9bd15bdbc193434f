using BaseLibS.Mol;
using MaxQuantLibS.Data;
using Xunit;

namespace Tests.MaxQuantLibS
{
    public class MsUtilTests
    {
        /// <summary>
        /// The modified sequence lists each modification in brackets after its residue, the
        /// terminal ones at the ends, all between underscores.
        /// </summary>
        [Fact]
        public void ModifiedSequenceNamesModificationsInPlace()
        {
            Modification internalMod = Tables.ModificationList[0];
            Modification termMod = Tables.ModificationList[1];
            var mods = new PeptideModificationState(4);
            mods.SetModificationAt(0, internalMod.Index);
            mods.NTermModification = termMod.Index;
            Assert.Equal("_(" + termMod.Name + ")P(" + internalMod.Name + ")EPT_", MsUtil.GetModifiedSequence("PEPT", mods));
            Assert.Equal("_PEPT_", MsUtil.GetModifiedSequence("PEPT", new PeptideModificationState(4)));
        }
    }
}
