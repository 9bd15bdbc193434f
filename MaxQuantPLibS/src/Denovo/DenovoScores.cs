/*
 * Builds, for each labeling state, the tables of single-residue and two-residue step masses that
 * de novo sequencing steps through, with separate single-step tables for internal, N-terminal and
 * C-terminal positions. Each residue mass is its monoisotopic mass plus any fixed-modification and
 * label shifts, and variable-modification variants can be added to it. Entries whose masses chain
 * within the tolerance are merged into one group by Order. The two-residue tables are built from
 * the finished internal groups, so the internal masses must exist before the dipeptides are made.
 * Each table's size becomes a uniform step score of -log10(count), and the indexer hands one
 * state's tables and scores to a DenovoScore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MsLib.Util;

namespace MaxQuantPLibS.Denovo
{
    public class DenovoScores
    {
        /// <summary>
        /// Indexed [label state][mass group][member]: each group holds the masses of all residue
        /// variants that Order merged because they lie within the tolerance of one another.
        /// </summary>
        private readonly double[][][] aamass;
        /// <summary>
        /// Parallel to aamass: the residue letters or short modification names of each group, in
        /// the same group order.
        /// </summary>
        internal readonly string[][][] aalett;
        private readonly double[][][] dimass;
        internal readonly string[][][] dilett;
        /// <summary>
        /// For each dipeptide group, the pairs {i, j} of aamass group indices whose sums were
        /// merged into it; j is never greater than i.
        /// </summary>
        private readonly int[][][][] diind;
        /// <summary>
        /// Per state, -log10 of the number of internal groups, the log of a uniform chance of
        /// picking one step; 20 groups give about -1.301.
        /// </summary>
        private readonly double[] oneStepScore;
        private readonly double[] oneStepScoreNterm;
        private readonly double[] oneStepScoreCterm;
        private readonly double[] twoStepScore;
        /// <summary>
        /// log10(probNorm), one value passed to every state; a probNorm of 0.5 gives about -0.301.
        /// </summary>
        private readonly double termScore;

        /// <summary>
        /// Same layout as aamass, but for steps at the peptide termini, where terminal variable
        /// modifications are also added.
        /// </summary>
        private readonly double[][][] aamassNterm;
        internal readonly string[][][] aalettNterm;
        private readonly double[][][] aamassCterm;
        internal readonly string[][][] aalettCterm;

        public DenovoScores(GroupParams param, bool includeVarMods, double probNorm, double massTolDa)
        {
            // The outer dimension of every table is the label multiplicity, one slot per label
            // state; GetLabelMasses handles at most three states.
            aamass = new double[(int)param.Multiplicity][][];
            aalett = new string[(int)param.Multiplicity][][];
            InitMasses(AminoAcids.standardAminoAcids, aamass, aalett, param, includeVarMods, massTolDa);

            aamassNterm = new double[(int)param.Multiplicity][][];
            aalettNterm = new string[(int)param.Multiplicity][][];
            InitMassesNterm(AminoAcids.standardAminoAcids, aamassNterm, aalettNterm, param, includeVarMods, massTolDa);

            aamassCterm = new double[(int)param.Multiplicity][][];
            aalettCterm = new string[(int)param.Multiplicity][][];
            InitMassesCterm(AminoAcids.standardAminoAcids, aamassCterm, aalettCterm, param, includeVarMods, massTolDa);

            dimass = new double[(int)param.Multiplicity][][];
            dilett = new string[(int)param.Multiplicity][][];
            diind = new int[(int)param.Multiplicity][][][];
            oneStepScore = new double[(int)param.Multiplicity];
            oneStepScoreNterm = new double[(int)param.Multiplicity];
            oneStepScoreCterm = new double[(int)param.Multiplicity];
            twoStepScore = new double[(int)param.Multiplicity];
            // Scores are taken after grouping, so they count merged groups rather than raw
            // residues; residues whose masses lie within the tolerance count once.
            for (int i = 0; i < param.Multiplicity; i++)
            {
                oneStepScore[i] = -Math.Log10(aamass[i].Length);
                oneStepScoreNterm[i] = -Math.Log10(aamassNterm[i].Length);
                oneStepScoreCterm[i] = -Math.Log10(aamassCterm[i].Length);

                // Dipeptides are built only from the internal groups of the same state, not from
                // the terminal tables.
                InitDimasses(aamass[i], aalett[i], out dimass[i], out dilett[i], out diind[i], massTolDa);
                twoStepScore[i] = -Math.Log10(dimass[i].Length);
            }

            termScore = Math.Log10(probNorm);
        }

        /// <summary>
        /// Builds a new DenovoScore from slot i of every per-state table on each access; i must be
        /// below the multiplicity given to the constructor.
        /// </summary>
        internal DenovoScore this[int i]
        {
            get
            {
                return new DenovoScore(aamass[i], aalett[i], aamassNterm[i], aalettNterm[i],
                    aamassCterm[i], aalettCterm[i], dimass[i], dilett[i], diind[i],
                    oneStepScore[i], oneStepScoreNterm[i], oneStepScoreCterm[i], twoStepScore[i], termScore);
            }
        }

        /// <summary>
        /// Forms every unordered pair of internal groups, sums their masses and merges pair groups
        /// whose mass ranges meet within the tolerance. With n groups there are n(n+1)/2 pairs, for
        /// example 210 for 20 groups, because j runs only up to i.
        /// </summary>
        private static void InitDimasses(double[][] aamass, string[][] aalett, out double[][] dimass, out string[][] dilett,
            out int[][][] diind, double massTolDa)
        {
            dimass = new double[aamass.Length * (aamass.Length + 1) / 2][];
            dilett = new string[aamass.Length * (aamass.Length + 1) / 2][];
            diind = new int[aamass.Length * (aamass.Length + 1) / 2][][];
            var ctr = 0;
            for (var i = 0; i < aamass.Length; i++)
                for (var j = 0; j <= i; j++)
                {
                    // All sums of one member of group i with one member of group j, sorted
                    // ascending.
                    dimass[ctr] = GetDimasses(aamass[i], aamass[j]);
                    // A group with several members is written in braces with its letters separated
                    // by '|', so the label keeps every residue that the mass cannot tell apart.
                    var ai1 = aalett[i].Length != 1 ? "{" + StringUtils.Concat("|", aalett[i]) + "}" : aalett[i][0];
                    var ai2 = aalett[j].Length != 1 ? "{" + StringUtils.Concat("|", aalett[j]) + "}" : aalett[j][0];
                    // A pair of a group with itself is written as the label twice; a pair of two
                    // different groups is enclosed in square brackets.
                    dilett[ctr] = i == j ? new[] { ai1 + ai2 } : new[] { "[" + ai1 + ai2 + "]" };
                    diind[ctr] = new[] { new[] { i, j } };
                    ctr = ctr + 1;
                }

            // Groups the pairs by mean mass, then concatenates the masses, labels and index pairs
            // of each merged set, so one dipeptide group can hold several (i, j) pairs.
            var ord = Order(dimass, massTolDa);
            var masses = new double[ord.Length][];
            var letts = new string[ord.Length][];
            var inds = new int[ord.Length][][];
            for (var i = 0; i < ord.Length; i++)
            {
                masses[i] = ArrayUtils.Concat(ArrayUtils.SubArray(dimass, ord[i]));
                letts[i] = ArrayUtils.Concat(ArrayUtils.SubArray(dilett, ord[i]));
                inds[i] = ArrayUtils.Concat(ArrayUtils.SubArray(diind, ord[i]));
            }
            dimass = masses;
            dilett = letts;
            diind = inds;
        }

        /// <summary>
        /// Returns the sorted sums of every mass in the first list with every mass in the second;
        /// the sizes multiply, so groups of 2 and 3 members give 6 sums.
        /// </summary>
        private static double[] GetDimasses(IEnumerable<double> aamass1, IEnumerable<double> aamass2)
        {
            var dimasses = new List<double>();
            foreach (var a1 in aamass1)
                foreach (var a2 in aamass2)
                    dimasses.Add(a1 + a2);
            dimasses.Sort();
            return dimasses.ToArray();
        }

        /// <summary>
        /// Fills aamass and aalett for internal steps of every label state. For each amino acid it
        /// adds one entry for the residue with its fixed-modification and label shifts, plus one
        /// entry for each variable modification on that letter, then merges the entries with Order.
        /// Non-phospho modification names need at least two characters, since the short name takes
        /// the first two.
        /// </summary>
        private static void InitMasses(IEnumerable<AminoAcid> aminoAcids, double[][][] aamass, string[][][] aalett,
            GroupParams param, bool includeVarMods, double massTolDa)
        {
            var fixedModMasses = param.GetFixedModificationMasses();
            // Without variable modifications an empty map is used, so each amino acid gets exactly
            // one entry.
            var varMods = includeVarMods ? param.GetInternalVariableModifications() : new Dictionary<char, Modification[]>();
            for (var i = 0; i < aamass.Length; i++)
            {
                // Label masses differ per state, so the same residue can have a different mass,
                // and fall into a different group, in each state.
                var labelMasses = GetLabelMasses(i, param);
                var masslist = new List<double>();
                var aalist = new List<string[]>();
                foreach (var aa in aminoAcids)
                {
                    var mass = aa.MonoIsotopicMass;
                    var letter = aa.Letter;
                    var aarr = new[] { letter + "" };
                    if (fixedModMasses.ContainsKey(letter))
                        mass += fixedModMasses[letter];
                    if (labelMasses.ContainsKey(letter))
                        mass += labelMasses[letter];
                    masslist.Add(mass);
                    aalist.Add(aarr);

                    // Variable-modification entries start from the already shifted mass, so fixed,
                    // label and variable deltas add up.
                    if (!varMods.ContainsKey(letter)) continue;
                    foreach (var mod in varMods[letter])
                    {
                        var name = mod.Name;
                        string shortName;
                        // Phosphorylated residues are named "p" followed by the letter; other
                        // modifications are named by the letter and the first two characters of
                        // the name in parentheses.
                        if (mod.IsPhosphorylation)
                            shortName = "p" + letter;
                        else
                            shortName = letter + "(" + name.Substring(0, 2) + ")";
                        masslist.Add(mass + mod.DeltaMass);
                        aalist.Add(new[] { shortName });
                    }
                }

                // aalett[i] briefly holds the ungrouped labels, so the index groups from Order can
                // pick them out before it is replaced by the grouped labels.
                var masses = masslist.ToArray();
                aalett[i] = aalist.ToArray();
                // Order groups the indices of masses that chain within massTolDa; each group's
                // masses become one step and its labels are concatenated.
                var order = Order(masses, massTolDa);
                var mass2 = new double[order.Length][];
                var aalett2 = new string[order.Length][];
                for (var j = 0; j < order.Length; j++)
                {
                    mass2[j] = ArrayUtils.SubArray(masses, order[j]);
                    aalett2[j] = ArrayUtils.Concat(ArrayUtils.SubArray(aalett[i], order[j]));
                }
                aamass[i] = mass2;
                aalett[i] = aalett2;
            }
        }

        /// <summary>
        /// Works like InitMasses, except that variable modifications come from the C-terminal step
        /// list and each unconditional C-terminal modification adds one more entry for every amino
        /// acid.
        /// </summary>
        private static void InitMassesCterm(IEnumerable<AminoAcid> aminoAcids, double[][][] aamass, string[][][] aalett,
            GroupParams param, bool includeVarMods,double massTolDa)
        {
            var fixedModMasses = param.GetFixedModificationMasses();
            Dictionary<char, IList<Modification>> varMods;
            Modification[] unconditionalMods;
            if (includeVarMods)
                varMods = GetCtermStepVariableModifications(param, out unconditionalMods);
            else
            {
                varMods = new Dictionary<char, IList<Modification>>();
                unconditionalMods = new Modification[0];
            }
            for (var i = 0; i < aamass.Length; i++)
            {
                var labelMasses = GetLabelMasses(i, param);
                var masslist = new List<double>();
                var aalist = new List<string[]>();
                foreach (var aa in aminoAcids)
                {
                    var mass = aa.MonoIsotopicMass;
                    var letter = aa.Letter;
                    var aarr = new[] { letter + "" };
                    if (fixedModMasses.ContainsKey(letter))
                        mass += fixedModMasses[letter];
                    if (labelMasses.ContainsKey(letter))
                        mass += labelMasses[letter];
                    masslist.Add(mass);
                    aalist.Add(aarr);

                    if (varMods.ContainsKey(letter))
                    {
                        foreach (var mod in varMods[letter])
                        {
                            var name = mod.Name;
                            string shortName;
                            if (mod.IsPhosphorylation)
                                shortName = "p" + letter;
                            else
                                shortName = letter + "(" + name.Substring(0, 2) + ")";
                            masslist.Add(mass + mod.DeltaMass);
                            aalist.Add(new[] { shortName });
                        }
                    }

                    // Unconditional modifications apply whatever the residue, and they are always
                    // named by the letter and two name characters, even for phosphorylation.
                    foreach (var mod in unconditionalMods)
                    {
                        var name = mod.Name;
                        var shortName = letter + "(" + name.Substring(0, 2) + ")";
                        masslist.Add(mass + mod.DeltaMass);
                        aalist.Add(new[] { shortName });
                    }
                }

                var masses = masslist.ToArray();
                aalett[i] = aalist.ToArray();
                var order = Order(masses, massTolDa);
                var mass2 = new double[order.Length][];
                var aalett2 = new string[order.Length][];
                for (var j = 0; j < order.Length; j++)
                {
                    mass2[j] = ArrayUtils.SubArray(masses, order[j]);
                    aalett2[j] = ArrayUtils.Concat(ArrayUtils.SubArray(aalett[i], order[j]));
                }
                aamass[i] = mass2;
                aalett[i] = aalett2;
            }
        }

        /// <summary>
        /// N-terminal counterpart of InitMassesCterm, taking its modifications from the N-terminal
        /// step list.
        /// </summary>
        private static void InitMassesNterm(IEnumerable<AminoAcid> aminoAcids, double[][][] aamass, string[][][] aalett,
            GroupParams param, bool includeVarMods, double massTolDa)
        {
            var fixedModMasses = param.GetFixedModificationMasses();
            Dictionary<char, Modification[]> varMods;
            Modification[] unconditionalMods;
            if (includeVarMods)
                varMods = GetNtermStepVariableModifications(param, out unconditionalMods);
            else
            {
                varMods = new Dictionary<char, Modification[]>();
                unconditionalMods = new Modification[0];
            }
            for (var i = 0; i < aamass.Length; i++)
            {
                var labelMasses = GetLabelMasses(i, param);
                var masslist = new List<double>();
                var aalist = new List<string[]>();
                foreach (var aa in aminoAcids)
                {
                    var mass = aa.MonoIsotopicMass;
                    var letter = aa.Letter;
                    var aarr = new[] { letter + "" };
                    if (fixedModMasses.ContainsKey(letter))
                        mass += fixedModMasses[letter];
                    if (labelMasses.ContainsKey(letter))
                        mass += labelMasses[letter];
                    masslist.Add(mass);
                    aalist.Add(aarr);

                    if (varMods.ContainsKey(letter))
                    {
                        foreach (var mod in varMods[letter])
                        {
                            var name = mod.Name;
                            string shortName;
                            if (mod.IsPhosphorylation)
                                shortName = "p" + letter;
                            else
                                shortName = letter + "(" + name.Substring(0, 2) + ")";
                            masslist.Add(mass + mod.DeltaMass);
                            aalist.Add(new[] { shortName });
                        }
                    }

                    // One extra entry per amino acid for each unconditional N-terminal
                    // modification, added to the shifted residue mass.
                    foreach (var mod in unconditionalMods)
                    {
                        var name = mod.Name;
                        var shortName = letter + "(" + name.Substring(0, 2) + ")";
                        masslist.Add(mass + mod.DeltaMass);
                        aalist.Add(new[] { shortName });
                    }
                }

                var masses = masslist.ToArray();
                aalett[i] = aalist.ToArray();
                var order = Order(masses, massTolDa);
                var mass2 = new double[order.Length][];
                var aalett2 = new string[order.Length][];
                for (var j = 0; j < order.Length; j++)
                {
                    mass2[j] = ArrayUtils.SubArray(masses, order[j]);
                    aalett2[j] = ArrayUtils.Concat(ArrayUtils.SubArray(aalett[i], order[j]));
                }
                aamass[i] = mass2;
                aalett[i] = aalett2;
            }
        }

        /// <summary>
        /// Merges mass arrays into groups by sorting them by mean and walking them in that order. A
        /// new group starts unless the minimum of the current array is within tol of the maximum of
        /// the previous one. vec must not be empty, because ord[0] is always read.
        /// </summary>
        private static int[][] Order(IList<double[]> vec, double tol)
        {
            var means = new double[vec.Count];
            for (var i = 0; i < means.Length; i++)
                means[i] = ArrayUtils.Mean(vec[i]);
            var ord = ArrayUtils.Order(means);
            var ret = new List<int[]>();
            var subRet = new List<int> { ord[0] };
            for (var i = 1; i < ord.Length; i++)
            {
                // The comparison is with the previous array in sorted order, not the first of the
                // group, so a group can grow by chaining.
                if (Math.Abs(ArrayUtils.Min(vec[ord[i]]) - ArrayUtils.Max(vec[ord[i - 1]])) < tol)
                    subRet.Add(ord[i]);
                else
                {
                    ret.Add(subRet.ToArray());
                    subRet.Clear();
                    subRet.Add(ord[i]);
                }
            }
            if (subRet.Count > 0)
                ret.Add(subRet.ToArray());
            return ret.ToArray();
        }

        /// <summary>
        /// Sorts the values and cuts the sorted run wherever neighbours are at least tol apart,
        /// returning the original indices of each run. Chaining lets a group span more than tol:
        /// with tol 0.005, the values 10.000, 10.004, 10.008 and 10.5 give {10.000, 10.004, 10.008}
        /// and {10.5}.
        /// </summary>
        private static int[][] Order(IList<double> vec, double tol)
        {
            var ord = ArrayUtils.Order(vec);
            var ret = new List<int[]>();
            var subRet = new List<int> { ord[0] };
            for (var i = 1; i < ord.Length; i++)
            {
                if (Math.Abs(vec[ord[i]] - vec[ord[i - 1]]) < tol)
                    subRet.Add(ord[i]);
                else
                {
                    ret.Add(subRet.ToArray());
                    subRet.Clear();
                    subRet.Add(ord[i]);
                }
            }
            // The final run is never closed inside the loop, so it is added here.
            if (subRet.Count > 0)
                ret.Add(subRet.ToArray());
            return ret.ToArray();
        }

        /// <summary>
        /// Splits the C-terminal step modifications into those applied to every residue and those
        /// tied to named residues. One residue can collect several modifications.
        /// </summary>
        private static Dictionary<char, IList<Modification>> GetCtermStepVariableModifications(GroupParams param,
            out Modification[] unconditionalMods)
        {
            var uncondMods = new List<Modification>();
            var varMods = new Dictionary<char, List<Modification>>();
            var mods = param.GetCtermStepModifications();
            // distinguish between unconditional mods (Cterm) and AA-residue-dependent mods (rest)
            foreach (var mod in mods)
            {
                // A modification can be both terminal and residue-specific. It is then listed
                // only under each of its residues, not in the unconditional list. A '-' site
                // stands for any residue.
                if (mod.IsCterminal && (mod.AaCount == 0 || mod.HasAa('-')))
                    uncondMods.Add(mod);
                // Every site the modification names, including a '-' site, gets the modification
                // in its list.
                for (var i = 0; i < mod.AaCount; i++)
                {
                    var aa = mod.GetAaAt(i);
                    if (!varMods.ContainsKey(aa))
                        varMods.Add(aa, new List<Modification>());
                    varMods[aa].Add(mod);
                }
            }
            // The values are copied into a map typed with IList, because a Dictionary of List
            // cannot be assigned to a Dictionary of IList.
            var varModsFinal = new Dictionary<char, IList<Modification>>();
            foreach (var kvp in varMods)
                varModsFinal.Add(kvp.Key, kvp.Value);
            unconditionalMods = uncondMods.ToArray();
            return varModsFinal;
        }

        /// <summary>
        /// N-terminal counterpart of GetCtermStepVariableModifications that returns each residue's
        /// modifications as an array.
        /// </summary>
        private static Dictionary<char, Modification[]> GetNtermStepVariableModifications(GroupParams param, out Modification[] unconditionalMods)
        {
            var uncondMods = new List<Modification>();
            var varMods = new Dictionary<char, List<Modification>>();
            var mods = param.GetNtermStepModifications();
            // distinguish between unconditional mods (Nterm) and AA-residue-dependent mods (rest)
            foreach (var mod in mods)
            {
                // As at the C-terminal side, a modification that is both N-terminal and
                // residue-specific is listed only under its residues.
                if (mod.IsNterminal && (mod.AaCount == 0 || mod.HasAa('-')))
                    uncondMods.Add(mod);
                for (var i = 0; i < mod.AaCount; i++)
                {
                    var aa = mod.GetAaAt(i);
                    if (!varMods.ContainsKey(aa))
                        varMods.Add(aa, new List<Modification>());
                    varMods[aa].Add(mod);
                }

            }
            var varModsFinal = new Dictionary<char, Modification[]>();
            foreach (var kvp in varMods)
                varModsFinal.Add(kvp.Key, kvp.Value.ToArray());
            unconditionalMods = uncondMods.ToArray();
            return varModsFinal;
        }

        /// <summary>
        /// Selects the label set of state silIndex; only indices 0, 1 and 2 are handled, and any
        /// other index throws.
        /// </summary>
        private static Dictionary<char, double> GetLabelMasses(int silIndex, GroupParams param)
        {
            if (silIndex == 0)
                return GetLabelMasses(param.GetLabels()[0]);
            if (silIndex == 1)
                return GetLabelMasses(param.GetLabels()[1]);
            if (silIndex == 2)
                return GetLabelMasses(param.GetLabels()[2]);
            throw new Exception("Never get here.");
        }

        /// <summary>
        /// Maps each label's amino-acid letter to its labeling mass shift. Two labels on the same
        /// amino acid make Dictionary.Add throw, so each residue can carry at most one label per
        /// state.
        /// </summary>
        private static Dictionary<char, double> GetLabelMasses(IEnumerable<string> labels)
        {
            var ret = new Dictionary<char, double>();
            foreach (var label in labels)
            {
                var aa = LabelModification.GetAminoAcidFromLabel(label);
                var mass = MolUtil.GetLabelingMassDiff(LabelModification.GetLabelByName(label));
                ret.Add(aa.Letter, mass);
            }
            return ret;
        }

    }
}
