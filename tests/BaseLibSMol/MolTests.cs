/*
 * Tests mass calculations from BaseLibS.Mol. Peptide masses are built from residues plus water,
 * with optional fixed modifications. Masses and atom counts are parsed from formula strings in
 * both the bracketed and the compact notation, including labelled isotopes and negative counts.
 * The isotope distribution of a pure carbon molecule is checked against the binomial model. Each
 * test stands alone and compares doubles to a fixed number of decimal places.
 */
using System;
using System.Linq;
using BaseLibS.Mol;
using Xunit;

namespace Tests.BaseLibSMol {
    public class MolTests {
        [Fact]
        public void PeptideMassAddsResiduesWaterAndFixedModifications() {
            // PEPTIDE, monoisotopic [M] = 799.35996 Da.
            Assert.Equal(799.35996, AminoAcids.CalcMonoisotopicMass("PEPTIDE"), 4);
            // Carbamidomethyl (C) on both cysteines, acetylation only at the protein N-terminus.
            Modification[] fixedMods = Tables.ToModifications(new[] {"Carbamidomethyl (C)", "Acetyl (Protein N-term)"});
            // The unmodified mass is the baseline, so residue and water terms cancel and only the
            // modification deltas are tested.
            double plain = AminoAcids.CalcMonoisotopicMass("CACK");
            // CACK has two cysteines, so Carbamidomethyl adds 2 × 57.02146; with the first flag
            // false the protein N-terminal acetyl is not added.
            Assert.Equal(plain + 2 * 57.02146, AminoAcids.CalcMonoisotopicMass("CACK", fixedMods, false, false), 4);
            // Setting the first flag adds the protein N-terminal acetyl of 42.01057 on top of both
            // carbamidomethyls.
            Assert.Equal(plain + 2 * 57.02146 + 42.01057,
                AminoAcids.CalcMonoisotopicMass("CACK", fixedMods, true, false), 4);
        }

        [Fact]
        public void FormulaParsingAcceptsBothNotationsAndLabelledIsotopes() {
            Assert.Equal(97.97690, ChemElements.GetMassFromComposition("H(3) O(4) P"), 4);
            Assert.Equal(180.06339, new Molecule("C6H12O6").MonoIsotopicMass, 4);
            // SILAC Lys8: six 13C and two 15N replace their light isotopes.
            Molecule lys8 = new Molecule("Cx(6) Nx(2) C(-6) N(-2)");
            Assert.Equal(8.01420, lys8.MonoIsotopicMass, 4);
            // Counts in brackets may be negative, so C(-6) leaves the light carbon count at -6.
            Assert.Equal(-6, lys8.CountAtoms("C"));
            // The compact notation accepts a signed count right after the symbol, as in N-1 and
            // Cx-1.
            Molecule swap = new Molecule("NxN-1Cx-1C");
            Assert.Equal(1, swap.CountAtoms("Nx"));
            Assert.Equal(-1, swap.CountAtoms("Cx"));
            // With false the formula comes back compact; the call at the next line, with no
            // argument, gives the bracketed form.
            Assert.Equal("C6H12O6", new Molecule("C(6) H(12) O(6)").GetEmpiricalFormula(false));
            // The two H groups of C2H5OH are summed to 6, and O with a count of 1 is written
            // without a bracket.
            Assert.Equal("C(2) H(6) O", new Molecule("C2H5OH").GetEmpiricalFormula());
        }

        [Fact]
        public void IsotopeDistributionFollowsCarbonAbundance() {
            double[][] dist = new Molecule("C100").GetIsotopeDistribution(0.2);
            Assert.Equal(1.0, dist[1].Sum(), 6);
            // dist[0] holds masses and dist[1] intensities; the first mass is 100 × 12 for
            // all-12C.
            Assert.Equal(1200.0, dist[0][0], 6);
            // Neighbouring peaks are one 13C minus 12C mass apart.
            Assert.Equal(1.0033548, dist[0][1] - dist[0][0], 5);
            // Binomial: P(M+1)/P(M) = n p / (1 - p) with p the 13C abundance.
            Assert.Equal(100 * 0.0107 / 0.9893, dist[1][1] / dist[1][0], 6);
        }
    }
}
