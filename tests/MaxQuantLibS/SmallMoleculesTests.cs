using System.Linq;
using MaxQuantLibS.Data;
using MaxQuantLibS.Masses;
using Xunit;

namespace Tests.MaxQuantLibS
{
    public class SmallMoleculesTests
    {
        /// <summary>
        /// All partial tables fill one dictionary without a key clash; a mass listed with no
        /// candidates keeps its key, and a gap in the table has none.
        /// </summary>
        [Fact]
        public void TableIsBuiltFromAllPartialTables()
        {
            var table = SmallMolecules.Compositions;
            Assert.True(table.ContainsKey(71));
            Assert.True(table.ContainsKey(974));
            Assert.Empty(table[77]);
            Assert.False(table.ContainsKey(410));
            SmallMoleculeCluster[] at78 = table[78];
            Assert.Equal(5, at78.Length);
            Assert.Equal(new[] { "OKNa", "OKxNa" }, at78[3].compositions);
            Assert.True(at78[4].HasPolarity(false));
            Assert.False(at78[4].HasPolarity(true));
        }

        /// <summary>
        /// A small molecule is shown as its protonated ion in positive mode and as its
        /// deprotonated ion in negative mode: glycine (C2H5NO2, 75.03203) at m/z 76.03931 with
        /// charge +1, glycolic acid (C2H4O3, 76.01604) at m/z 75.00877 with charge -1.
        /// </summary>
        [Fact]
        public void SmallMoleculeIonsAreProtonatedOrDeprotonated()
        {
            var data = new MassInfoData { mode = MassListMode.smallmolecule };
            double[] mzs = data.GetSmallMoleculeMzvaluesBetween(76.035, 76.045, true, out string[] comps, out int[] charges);
            int i = System.Array.FindIndex(mzs, mz => System.Math.Abs(mz - 76.03931) < 1e-4);
            Assert.True(i >= 0);
            Assert.Equal(1, charges[i]);
            Assert.Equal(mzs.Length, comps.Length);
            double[] neg = data.GetSmallMoleculeMzvaluesBetween(75.005, 75.012, false, out _, out int[] negCharges);
            Assert.Contains(neg, mz => System.Math.Abs(mz - 75.00877) < 1e-4);
            Assert.All(negCharges, z => Assert.Equal(-1, z));
            Assert.True(mzs.Zip(mzs.Skip(1), (a, b) => a <= b).All(x => x));
        }

        /// <summary>
        /// The main formula of each cluster has the nominal mass it is listed under: C4H9N at 71,
        /// C2H4NPS at 105, C9H13N3O5 at 243, C11H24O6 at 252, C20H38O3 at 326, C27H50O2 at 406
        /// and C22H43NO6 at 417.
        /// </summary>
        [Theory]
        [InlineData(71)]
        [InlineData(104)]
        [InlineData(105)]
        [InlineData(124)]
        [InlineData(210)]
        [InlineData(222)]
        [InlineData(243)]
        [InlineData(252)]
        [InlineData(255)]
        [InlineData(324)]
        [InlineData(326)]
        [InlineData(406)]
        [InlineData(417)]
        public void MainCompositionsHaveTheirListedNominalMass(int nominalMass)
        {
            foreach (SmallMoleculeCluster cluster in SmallMolecules.GetClusters(nominalMass))
            {
                double mass = new BaseLibS.Mol.Molecule(cluster.MainComposition).MonoIsotopicMass;
                Assert.True((int)System.Math.Round(mass) == nominalMass, cluster.MainComposition + " has mass " + mass);
            }
        }
    }
}
