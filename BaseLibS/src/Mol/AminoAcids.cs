/*
 * Defines the amino acid residues with their formulas, names and letters, and derives lookup
 * tables from them: residue masses indexed by letter, letter strings for validation, and a codon
 * table built from a 64-character code string. Peptide masses are computed as water plus residue
 * masses, and fixed modification deltas are then added by position. Static fields are initialized
 * in textual order, so each derived table must stay below the fields it reads; moving AaMonoMasses
 * or SingleLetterAas above aminoAcids would make them read a null array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Mol {
    public static class AminoAcids {
        public static readonly AminoAcid alanine = new AminoAcid("C3H5NO", "Alanine", "Ala", 'A');
        public static readonly AminoAcid arginine = new AminoAcid("C6H12N4O", "Arginine", "Arg", 'R');
        public static readonly AminoAcid asparagine = new AminoAcid("C4H6N2O2", "Asparagine", "Asn", 'N');
        public static readonly AminoAcid asparticAcid = new AminoAcid("C4H5NO3", "Aspartic acid", "Asp", 'D');
        public static readonly AminoAcid cysteine = new AminoAcid("C3H5NOS", "Cysteine", "Cys", 'C');
        public static readonly AminoAcid glutamicAcid = new AminoAcid("C5H7NO3", "Glutamic acid", "Glu", 'E');
        public static readonly AminoAcid glutamine = new AminoAcid("C5H8N2O2", "Glutamine", "Gln", 'Q');
        public static readonly AminoAcid glycine = new AminoAcid("C2H3NO", "Glycine", "Gly", 'G');
        public static readonly AminoAcid histidine = new AminoAcid("C6H7N3O", "Histidine", "His", 'H');
        public static readonly AminoAcid isoleucine = new AminoAcid("C6H11NO", "Isoleucine", "Ile", 'I');
        public static readonly AminoAcid leucine = new AminoAcid("C6H11NO", "Leucine", "Leu", 'L');
        public static readonly AminoAcid lysine = new AminoAcid("C6H12N2O", "Lysine", "Lys", 'K');
        public static readonly AminoAcid methionine = new AminoAcid("C5H9NOS", "Methionine", "Met", 'M');
        public static readonly AminoAcid phenylalanine = new AminoAcid("C9H9NO", "Phenylalanine", "Phe", 'F');
        public static readonly AminoAcid proline = new AminoAcid("C5H7NO", "Proline", "Pro", 'P');
        public static readonly AminoAcid serine = new AminoAcid("C3H5NO2", "Serine", "Ser", 'S');
        public static readonly AminoAcid threonine = new AminoAcid("C4H7NO2", "Threonine", "Thr", 'T');
        public static readonly AminoAcid tryptophan = new AminoAcid("C11H10N2O", "Tryptophan", "Trp", 'W');
        public static readonly AminoAcid tyrosine = new AminoAcid("C9H9NO2", "Tyrosine", "Tyr", 'Y');
        public static readonly AminoAcid valine = new AminoAcid("C5H9NO", "Valine", "Val", 'V');
        public static readonly AminoAcid selenocysteine = new AminoAcid("C3H5NOSe", "Selenocysteine", "Sec", 'U');
        public static readonly AminoAcid pyrrolysine = new AminoAcid("C12H19N3O2", "Pyrrolysine", "Pyl", 'O');

        /// <summary>
        /// The twenty standard residues; aminoAcids and StandardSingleLetterAas keep this order.
        /// </summary>
        public static readonly AminoAcid[] standardAminoAcids = {
            alanine, arginine, asparagine, asparticAcid, cysteine, glutamicAcid, glutamine, glycine, histidine,
            isoleucine, leucine, lysine, methionine, phenylalanine, proline, serine, threonine, tryptophan, tyrosine,
            valine
        };

        /// <summary>
        /// Standard residues followed by selenocysteine and pyrrolysine; FromLetter, ValidSequence
        /// and AaMonoMasses all work from this longer list.
        /// </summary>
        public static readonly AminoAcid[] aminoAcids = standardAminoAcids.Concat(new[] {selenocysteine, pyrrolysine}).ToArray();

        /// <summary>
        /// Letters in array order, so StandardSingleLetterAas begins "ARNDC"; SingleLetterAas is
        /// the string that ValidSequence searches with IndexOf.
        /// </summary>
        public static readonly string StandardSingleLetterAas = new string(standardAminoAcids.Select(a => a.Letter).ToArray());
        public static readonly string SingleLetterAas = new string(aminoAcids.Select(a => a.Letter).ToArray());

        // Residue monoisotopic masses indexed by the residue letter; 0 for other characters.
        public static readonly double[] AaMonoMasses = CreateAaMonoMasses();

        // b ion to a ion: loss of CO.
        public const double aIonMassOffset = -(Molecule.massC + Molecule.massO);

        private static double[] CreateAaMonoMasses() {
            // 128 slots cover the ASCII range, so each residue letter is a valid index. Isoleucine
            // and leucine share a formula and so get the same mass.
            double[] result = new double[128];
            foreach (AminoAcid aa in aminoAcids) {
                result[aa.Letter] = aa.MonoIsotopicMass;
            }
            return result;
        }

        /// <summary>
        /// Linear search over the 22 residues; returns null for any other character, including
        /// lower case letters.
        /// </summary>
        public static AminoAcid FromLetter(char letter) {
            foreach (AminoAcid aa in aminoAcids) {
                if (aa.Letter == letter) {
                    return aa;
                }
            }
            return null;
        }

        /// <summary>
        /// Unknown letters are dropped rather than kept as nulls, so the result can be shorter than
        /// the input: "AXG" gives alanine and glycine.
        /// </summary>
        public static AminoAcid[] FromLetters(IEnumerable<char> letters) {
            return letters.Select(FromLetter).Where(a => a != null).ToArray();
        }

        public static char[] GetSingleLetters(IEnumerable<AminoAcid> aas) {
            return aas.Select(a => a.Letter).ToArray();
        }

        /// <summary>
        /// An empty sequence is valid. Case matters, and U and O count as valid along with the
        /// twenty standard letters.
        /// </summary>
        public static bool ValidSequence(string sequence) {
            foreach (char c in sequence) {
                if (SingleLetterAas.IndexOf(c) < 0) {
                    return false;
                }
            }
            return true;
        }

        // Monoisotopic mass of the unmodified peptide: residues plus water.
        public static double CalcMonoisotopicMass(string sequence) {
            // Starting from water adds the terminal H and OH that residue masses lack, so an empty
            // sequence gives just the water mass.
            double m = Molecule.massWater;
            foreach (char c in sequence) {
                // Characters at or above 128 would index past the table and are counted as 0, as
                // are letters with no residue, such as X.
                m += c < AaMonoMasses.Length ? AaMonoMasses[c] : 0;
            }
            return m;
        }

        public static double CalcMonoisotopicMass(string sequence, IEnumerable<string> fixedModifications) {
            // A null list is treated as empty. Both protein-terminus flags are false, so
            // protein-terminal modifications from this overload never add mass.
            return CalcMonoisotopicMass(sequence, Tables.ToModifications(fixedModifications?.ToArray() ?? new string[0]), false, false);
        }

        // Peptide mass with fixed modifications applied: internal ones to every matching residue,
        // peptide-terminal ones once, protein-terminal ones only when the peptide is at that end.
        public static double CalcMonoisotopicMass(string sequence, IEnumerable<Modification> fixedModifications,
            bool isProteinNterm, bool isProteinCterm) {
            double m = CalcMonoisotopicMass(sequence);
            // Returning early for an empty sequence also keeps the terminal cases from reading
            // sequence[0] or the last character of an empty string.
            if (fixedModifications == null || sequence.Length == 0) {
                return m;
            }
            foreach (Modification mod in fixedModifications) {
                switch (mod.Position) {
                    // Each matching residue adds the delta once: a modification on M adds its mass
                    // twice to "MAM".
                    case ModificationPosition.anywhere:
                        foreach (char c in sequence) {
                            if (mod.HasAa(c)) {
                                m += mod.DeltaMass;
                            }
                        }
                        break;
                    case ModificationPosition.anyNterm:
                        // When AaCount is 0, the delta is added whatever the first residue is;
                        // otherwise it is added only when the first residue matches.
                        if (mod.AaCount == 0 || mod.HasAa(sequence[0])) {
                            m += mod.DeltaMass;
                        }
                        break;
                    case ModificationPosition.anyCterm:
                        if (mod.AaCount == 0 || mod.HasAa(sequence[sequence.Length - 1])) {
                            m += mod.DeltaMass;
                        }
                        break;
                    case ModificationPosition.proteinNterm:
                        if (isProteinNterm && (mod.AaCount == 0 || mod.HasAa(sequence[0]))) {
                            m += mod.DeltaMass;
                        }
                        break;
                    case ModificationPosition.proteinCterm:
                        if (isProteinCterm && (mod.AaCount == 0 || mod.HasAa(sequence[sequence.Length - 1]))) {
                            m += mod.DeltaMass;
                        }
                        break;
                    case ModificationPosition.notNterm:
                        // Skips index 0, so for a one-residue sequence the loop body never runs.
                        for (int i = 1; i < sequence.Length; i++) {
                            if (mod.HasAa(sequence[i])) m += mod.DeltaMass;
                        }
                        break;
                    case ModificationPosition.notCterm:
                        for (int i = 0; i < sequence.Length - 1; i++) {
                            if (mod.HasAa(sequence[i])) m += mod.DeltaMass;
                        }
                        break;
                    case ModificationPosition.notTerm:
                        // Skips both ends, so sequences of one or two residues get nothing from
                        // notTerm modifications.
                        for (int i = 1; i < sequence.Length - 1; i++) {
                            if (mod.HasAa(sequence[i])) m += mod.DeltaMass;
                        }
                        break;
                }
            }
            return m;
        }

        private const string bases = "TCAG";
        // Standard genetic code, codons in TCAG order; '*' is a stop codon.
        private const string codeTable = "FFLLSSSSYY**CC*WLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG";

        /// <summary>
        /// Initializing CodonToAa also fills CodonToInd through the out parameter. CodonToInd has
        /// no initializer of its own, so giving it one would overwrite this table after it has been
        /// built.
        /// </summary>
        public static readonly Dictionary<string, char> CodonToAa = CreateCodonTable(out CodonToInd);
        public static readonly Dictionary<string, byte> CodonToInd;

        private static Dictionary<string, char> CreateCodonTable(out Dictionary<string, byte> codonToInd) {
            Dictionary<string, char> result = new Dictionary<string, char>();
            codonToInd = new Dictionary<string, byte>();
            for (int i = 0; i < 64; i++) {
                // Index i is read as three base-4 digits over TCAG: i = 27 gives bases[1],
                // bases[2] and bases[3], that is "CAG", and codeTable[27] is its residue.
                string codon = "" + bases[i / 16] + bases[i / 4 % 4] + bases[i % 4];
                result.Add(codon, codeTable[i]);
                codonToInd.Add(codon, (byte)i);
            }
            return result;
        }
    }
}
