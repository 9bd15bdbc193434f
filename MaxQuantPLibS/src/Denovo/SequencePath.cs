/*
 * Scores a candidate peptide sequence read from a spectrum as a chain of peak indices (Nodes)
 * joined by one- or two-residue steps, with optional terminal steps before the first peak and
 * after the last. Paths are created by a constructor, grown with Add and closed with AddLast.
 * Clone copies the step lists so that a copy can be extended without changing the original.
 * CalcAdditionalScores then resolves two-residue steps against complementary peaks, fixes the
 * reading direction isY, and adds complement, protease and a2 bonuses plus a precursor-mass check,
 * which TotalScore combines. GetSequence and the terminal-mass getters read isY and the resolved
 * steps set there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;

namespace MaxQuantPLibS.Denovo
{
    internal class SequencePath : ICloneable
    {
        /// <summary>
        /// An a-ion is the b-ion minus CO, so adding this offset to a summed N-terminal residue
        /// mass gives the singly protonated a-ion mass.
        /// </summary>
        private static readonly double a2Offset = Molecule.massProton - Molecule.massC - Molecule.massO;
        /// <summary>
        /// Reading direction of the whole path; CalcComplementScore overwrites it, so before that
        /// call it holds its initial value of true.
        /// </summary>
        private bool isY = true;
        private bool isYEnd;
        private bool isTwoStepStart;
        private double linkScoreStart;
        private ResolvedTwoStep resolvedTwoStepStart;
        /// <summary>
        /// -1 means the path has no start link; every start-related read checks this value first.
        /// </summary>
        private int aaIndStart = -1;
        private bool isTwoStepEnd;
        private double linkScoreEnd;
        private ResolvedTwoStep resolvedTwoStepEnd;
        private int aaIndEnd = -1;
        /// <summary>
        /// aaInds, isTwoStep and linkScores grow together in Add, one entry per internal step, and
        /// Nodes always has one more entry than them, so step i runs from Nodes[i] to Nodes[i + 1].
        /// </summary>
        private List<int> aaInds = new List<int>();
        private List<bool> isTwoStep = new List<bool>();
        private List<double> linkScores = new List<double>();
        /// <summary>
        /// Rebuilt by CalcComplementScore with exactly one entry per internal step, null where the
        /// step is single or could not be resolved.
        /// </summary>
        private List<ResolvedTwoStep> resolvedTwoSteps = new List<ResolvedTwoStep>();
        private double complementScore;
        private double proteaseScore;
        private double a2Score;
        /// <summary>
        /// NaN unless both terminal links exist; CheckProteinMass sets it and derives wrongMass
        /// from it.
        /// </summary>
        private double massError;
        private bool wrongMass;

        internal bool IsYStart { get; private set; }
        /// <summary>
        /// Indices into si.fragmentMasses; the BinarySearch membership tests in this class only
        /// give correct answers when this list is in ascending order.
        /// </summary>
        internal List<int> Nodes { get; private set; }
        internal double SumScore { get; private set; }
        internal int InternalTwoStepCount { get; private set; }

        private SequencePath()
        {
            Nodes = new List<int>();
        }

        /// <summary>
        /// Starts a path from one internal step between two peaks, with no terminal links.
        /// </summary>
        internal SequencePath(int node, int linkWhich, double linkScore, int targetNode)
        {
            Nodes = new List<int> { node, targetNode };
            isTwoStep.Add(false);
            aaInds.Add(linkWhich);
            linkScores.Add(linkScore);
            SumScore = linkScore;
        }

        /// <summary>
        /// Starts a path from a terminal start link that ends at targetNode; Nodes holds only that
        /// peak and there are no internal steps yet.
        /// </summary>
        internal SequencePath(int linkWhich, double linkScore, int targetNode, bool isy, bool twoStep)
        {
            Nodes = new List<int> { targetNode };
            aaIndStart = linkWhich;
            isTwoStepStart = twoStep;
            linkScoreStart = linkScore;
            IsYStart = isy;
            SumScore = linkScore;
        }

        /// <summary>
        /// Counts residues; a two-residue step counts 2. Example: a one-residue start link,
        /// internal steps [false, true] and no end link give 1 + 1 + 2 = 4.
        /// </summary>
        internal double StepCount
        {
            get
            {
                var count = 0;
                if (aaIndStart != -1) count += isTwoStepStart ? 2 : 1;
                if (aaIndEnd != -1) count += isTwoStepEnd ? 2 : 1;
                foreach (var x in isTwoStep)
                    count += x ? 2 : 1;
                return count;
            }
        }

        /// <summary>
        /// Example: SumScore 3.0, complement 1.5, protease 0.3, a2 0 and StepCount 4 give 4.8 -
        /// log10(4) ≈ 4.198; a path that failed the precursor-mass check scores 0.
        /// </summary>
        internal double TotalScore
        {
            get
            {
                if (wrongMass) return 0;
                return SumScore + complementScore + proteaseScore + a2Score - Math.Log10(StepCount);
            }
        }

        /// <summary>
        /// Prefers the end link's score, then the last internal step's score, then the start link's
        /// score.
        /// </summary>
        internal double LastScore
        {
            get
            {
                if (aaIndEnd != -1) return linkScoreEnd;
                return linkScores.Count > 0 ? linkScores[linkScores.Count - 1] : linkScoreStart;
            }
        }

        /// <summary>
        /// Adds terminal two-residue steps to the internal count kept up to date by Add.
        /// </summary>
        internal int TotalTwoStepCount
        {
            get
            {
                var count = InternalTwoStepCount;
                if (aaIndStart != -1 && isTwoStepStart) ++count;
                if (aaIndEnd != -1 && isTwoStepEnd) ++count;
                return count;
            }
        }

        internal int LastNode => Nodes[Nodes.Count - 1];

        internal bool HasStart => aaIndStart != -1;

        /// <summary>
        /// The lists are new copies, so later Add calls on either path do not affect the other;
        /// ResolvedTwoStep entries are the same objects in both.
        /// </summary>
        public object Clone()
        {
            var clone = new SequencePath
            {
                Nodes = new List<int>(Nodes),
                isTwoStep = new List<bool>(isTwoStep),
                aaInds = new List<int>(aaInds),
                linkScores = new List<double>(linkScores),
                resolvedTwoSteps = new List<ResolvedTwoStep>(resolvedTwoSteps),
                SumScore = SumScore,
                complementScore = complementScore,
                proteaseScore = proteaseScore,
                a2Score = a2Score,
                isY = isY,
                aaIndStart = aaIndStart,
                isTwoStepStart = isTwoStepStart,
                linkScoreStart = linkScoreStart,
                IsYStart = IsYStart,
                aaIndEnd = aaIndEnd,
                isTwoStepEnd = isTwoStepEnd,
                linkScoreEnd = linkScoreEnd,
                isYEnd = isYEnd,
                resolvedTwoStepStart = resolvedTwoStepStart,
                resolvedTwoStepEnd = resolvedTwoStepEnd,
                InternalTwoStepCount = InternalTwoStepCount,
                wrongMass = wrongMass
            };
            return clone;
        }

        /// <summary>
        /// Appends one internal step and keeps the parallel lists aligned with Nodes.
        /// </summary>
        internal void Add(int linkWhich1, double linkScore, int targetNode, bool twoStep1)
        {
            aaInds.Add(linkWhich1);
            linkScores.Add(linkScore);
            Nodes.Add(targetNode);
            SumScore += linkScore;
            isTwoStep.Add(twoStep1);
            if (twoStep1) ++InternalTwoStepCount;
        }

        /// <summary>
        /// The order matters: CalcComplementScore sets isY and the resolved two-steps, which the
        /// protease, a2 and mass checks then read.
        /// </summary>
        internal void CalcAdditionalScores(SpecInfo si, PossibleSteps ps, DenovoScore ds,
            Dictionary<Tuple<int, int>, int[][][]> indexCache, Enzyme[] enzymes, EnzymeMode enzymeMode, double probNorm)
        {
            CalcComplementScore(si, ds, indexCache);
            CalcProteaseScore(enzymes, enzymeMode, ds, probNorm);
            CalcA2Score(ds, si);
            CheckProteinMass(ds, si);
        }

        /// <summary>
        /// Runs only for paths with both terminal links. It builds every possible total mass of the
        /// residues plus water, keeps the total closest to the precursor mass, and flags the path
        /// when the error exceeds six times the spectrum's mass tolerance.
        /// </summary>
        private void CheckProteinMass(DenovoScore ds, SpecInfo si)
        {
            massError = double.NaN;
            if (aaIndStart == -1 || aaIndEnd == -1) return;
            var addMasses = new[] {Molecule.massWater};
            // In the y direction the start link sits at the C-terminus, so it uses C-terminal
            // residue masses; in the b direction it uses N-terminal ones.
            ProcessMasses(ref addMasses, ds, isTwoStepStart, resolvedTwoStepStart, aaIndStart, IsYStart ? 'c' : 'n');
            // Indexes resolvedTwoSteps by step, so CalcComplementScore must already have filled it
            // to the length of isTwoStep.
            for (var i = 0; i < isTwoStep.Count; ++i)
                ProcessMasses(ref addMasses, ds, isTwoStep[i], resolvedTwoSteps[i], aaInds[i], '0');
            ProcessMasses(ref addMasses, ds, isTwoStepEnd, resolvedTwoStepEnd, aaIndEnd, isYEnd ? 'n' : 'c');
            var ind = addMasses.ClosestIndex(si.peptideMass);
            massError = si.peptideMass - addMasses[ind];
            // When the spectrum has no known mass tolerance, wrongMass keeps its previous value.
            if (!double.IsNaN(si.peptideMassError))
                wrongMass = Math.Abs(massError) > 6 * si.peptideMassError;
        }

        /// <summary>
        /// Folds one step's possible masses into the running set of total masses. A resolved
        /// two-step adds both residues separately, an unresolved one adds the combined dipeptide
        /// masses, and a single step takes its mass table from nc0: 'n', 'c' or '0' for internal.
        /// </summary>
        private static void ProcessMasses(ref double[] mass, DenovoScore ds, bool isTwoStep1,
            ResolvedTwoStep resolvedTwoStep1, int aaInd1, char nc0)
        {
            if (isTwoStep1)
            {
                if (resolvedTwoStep1 != null)
                {
                    mass = AddMasses(mass, ds.aamass[resolvedTwoStep1.aaind1]);
                    mass = AddMasses(mass, ds.aamass[resolvedTwoStep1.aaind2]);
                }
                else
                {
                    mass = AddMasses(mass, ds.dimass[aaInd1]);
                }
            }
            else
            {
                double[] newMasses;
                switch (nc0)
                {
                    case 'n':
                        newMasses = ds.aamassNterm[aaInd1];
                        break;
                    case 'c':
                        newMasses = ds.aamassCterm[aaInd1];
                        break;
                    case '0':
                        newMasses = ds.aamass[aaInd1];
                        break;
                    default:
                        throw new Exception("Never get here.");
                }
                mass = AddMasses(mass, newMasses);
            }
        }

        /// <summary>
        /// Forms every pairwise sum, so the set grows multiplicatively. Example: {18.011} and
        /// {71.037, 87.032} give {89.048, 105.043}; UniqueValues then reduces the result.
        /// </summary>
        private static double[] AddMasses(IEnumerable<double> m1, IEnumerable<double> m2)
        {
            var res = new List<double>();
            foreach (var i in m1)
                foreach (var j in m2)
                    res.Add(i + j);
            return res.ToArray().UniqueValues();
        }

        /// <summary>
        /// Looks for an a2 ion from the two N-terminal residues and, when a matching peak that is
        /// not already a path node is found, uses that peak's intensity score as a bonus.
        /// </summary>
        private void CalcA2Score(DenovoScore ds, SpecInfo si)
        {
            a2Score = 0;
            var mass = GetFirstTwoMasses(ds);
            if (double.IsNaN(mass)) return;
            var addedMass = mass + a2Offset;
            var ind = si.fragmentMasses.ClosestIndex(addedMass);
            if (Nodes.BinarySearch(ind) >= 0) return;
            if (ind >= 0 && si.MassMatch(si.fragmentMasses[ind], addedMass, ind, ind))
            {
                var score = si.intensityScores[ind];
                a2Score = score;
            }
        }

        /// <summary>
        /// Returns the summed mass of the two N-terminal residues, or NaN when they cannot be
        /// fixed. For a y path those are the end link and the last internal step, and for a b path
        /// the start link and the first internal step.
        /// </summary>
        private double GetFirstTwoMasses(DenovoScore ds)
        {
            if (isY)
            {
                if (aaIndEnd == -1) return double.NaN;
                if (isTwoStepEnd)
                {
                    if (resolvedTwoStepEnd != null)
                        return ds.aamass[resolvedTwoStepEnd.aaind1].Mean() +
                               ds.aamass[resolvedTwoStepEnd.aaind2].Mean();
                    // An unresolved dipeptide has several candidate totals, so the median stands
                    // in for them; resolved residues use the mean of each residue's masses.
                    return ds.dimass[aaIndEnd].Median();
                }
                if (isTwoStep.Count == 0) return double.NaN;
                if (isTwoStep[isTwoStep.Count - 1])
                {
                    var resolvedTwoStep = resolvedTwoSteps[isTwoStep.Count - 1];
                    if (resolvedTwoStep == null) return double.NaN;
                    // The residue next to the N-terminal one is the second residue of the resolved
                    // pair, because the pair is stored in path order and the y path runs toward
                    // the N-terminus.
                    return ds.aamass[resolvedTwoStep.aaind2].Mean() + ds.aamassNterm[aaIndEnd].Mean();
                }
                return ds.aamass[aaInds[aaInds.Count - 1]].Mean() + ds.aamassNterm[aaIndEnd].Mean();
            }
            if (aaIndStart == -1) return double.NaN;
            if (isTwoStepStart)
            {
                if (resolvedTwoStepStart != null)
                    return ds.aamass[resolvedTwoStepStart.aaind1].Mean() + ds.aamass[resolvedTwoStepStart.aaind2].Mean();
                return ds.dimass[aaIndStart].Median();
            }
            if (isTwoStep.Count == 0) return double.NaN;
            if (isTwoStep[0])
            {
                var resolvedTwoStep = resolvedTwoSteps[0];
                if (resolvedTwoStep == null) return double.NaN;
                // In a b path the first internal pair's first residue sits next to the N-terminal
                // start residue.
                return ds.aamass[resolvedTwoStep.aaind1].Mean() + ds.aamassNterm[aaIndStart].Mean();
            }
            return ds.aamass[aaInds[0]].Mean() + ds.aamassNterm[aaIndStart].Mean();
        }

        /// <summary>
        /// Adds the intensity score of each node's complementary peak, then the bonuses for
        /// two-residue steps that could be split, and finally sets the reading direction. It resets
        /// the resolved two-steps first, so repeated calls rebuild them from scratch.
        /// </summary>
        private void CalcComplementScore(SpecInfo si, DenovoScore ds, IDictionary<Tuple<int, int>, int[][][]> indexCache)
        {
            complementScore = 0;
            resolvedTwoStepStart = null;
            resolvedTwoStepEnd = null;
            resolvedTwoSteps.Clear();
            double intSum = 0;
            var cList = new List<int>();
            foreach (var node in Nodes)
            {
                intSum += si.intensityScores[node];
                var indC = GetComplementIndex(node, si);
                if (indC < 0) continue;
                // A complement is counted only when GetComplementIndex finds a matching peak that
                // is not itself a node.
                complementScore += si.intensityScores[indC];
                cList.Add(indC);
            }
            cList.Sort();
            complementScore += CloseInternalTwoSteps(ds, si, indexCache);
            complementScore += CloseStartTwoStep(ds, si);
            complementScore += CloseEndTwoStep(ds, si);
            // Terminal links fix the direction. Without them the path reads as y ions when its own
            // peaks outweigh their complements, for example intSum 5.0 against complementScore 3.2
            // gives isY true. complementScore here already includes the two-step bonuses.
            if (aaIndStart != -1) isY = IsYStart;
            else if (aaIndEnd != -1) isY = isYEnd;
            else isY = intSum >= complementScore;
        }

        /// <summary>
        /// Only in specific-enzyme mode: if any enzyme cleaves at either terminal residue, the path
        /// gets a fixed bonus of log10(1.05 * probNorm), for example probNorm 2 gives log10(2.1) ≈
        /// 0.322, and later enzymes are not checked.
        /// </summary>
        private void CalcProteaseScore(IEnumerable<Enzyme> enzymes, EnzymeMode enzymeMode, DenovoScore ds, double probNorm)
        {
            proteaseScore = 0;
            if (enzymeMode != EnzymeMode.Specific)return;
            foreach (var enzyme in enzymes)
            {
                var cterm = GetCtermAa(ds);
                var nterm = GetNtermAa(ds);
                if ((cterm != null && CleavesCterm(enzyme, cterm))||
                    (nterm != null && CleavesNterm(enzyme, nterm)))
                {
                    proteaseScore = Math.Log10(1.05 * probNorm);
                    return;
                }
            }
        }

        /// <summary>
        /// Only the first character of each candidate string is tested, so for an unresolved
        /// dipeptide only its first residue letter counts.
        /// </summary>
        private static bool CleavesCterm(Enzyme enzyme, IEnumerable<string> aas)
        {
            foreach (var aa in aas)
                if (enzyme.CleavesAnyCterm(aa[0]))
                    return true;
            return false;
        }

        private static bool CleavesNterm(Enzyme enzyme, IEnumerable<string> aas)
        {
            foreach (var aa in aas)
                if (enzyme.CleavesAnyNterm(aa[0]))
                    return true;
            return false;
        }

        /// <summary>
        /// Tries to split the start link's dipeptide by finding a peak at the first node's
        /// complement mass plus one residue of the pair. It keeps the most intense matching peak,
        /// with ties going to the candidate found first.
        /// </summary>
        private double CloseStartTwoStep(DenovoScore ds, SpecInfo si)
        {
            var cscore = 0.0;
            if (isTwoStepStart)
            {
                var node = Nodes[0];
                var ind = aaIndStart;
                var lett = ds.diind[ind];
                var xx = si.fragmentMasses[node];
                var complStart = GetComplementMass(xx, si.peptideMass);
                var maxInt = 0.0;
                var maxj = -1;
                var maxk = -1;
                var maxInd = -1;
                for (var j = 0; j < lett.Length; j++)
                {
                    for (var k = 0; k < 2; k++)
                    {
                        for (var i = 0; i < ds.aamass[lett[j][k]].Length; i++)
                        {
                            var c = complStart + ds.aamass[lett[j][k]][i];
                            var ind1 = si.fragmentMasses.ClosestIndex(c);
                            // If the closest peak is already a path node, the nearer neighbour is
                            // tried, and the candidate is dropped if that is a node too.
                            if (Nodes.BinarySearch(ind1) >= 0)
                            {
                                ind1 = NextToClosestIndex(si.fragmentMasses, c, ind1);
                                if (Nodes.BinarySearch(ind1) >= 0) continue;
                            }
                            if (ind1 >= 0 && si.MassMatch(si.fragmentMasses[ind1], c, ind1, ind1))
                            {
                                var cc = si.intensityScores[ind1];
                                if (cc > maxInt)
                                {
                                    maxInt = cc;
                                    maxj = j;
                                    maxk = k;
                                    maxInd = ind1;
                                }
                            }
                        }
                    }
                }
                if (maxInt > 0)
                {
                    // A split replaces the two-step score with two one-step scores and adds the
                    // peak's intensity score.
                    cscore += 2 * ds.oneStepScore - ds.twoStepScore + maxInt;
                    // The residue whose mass hit the peak becomes aaind2 and its partner aaind1.
                    resolvedTwoStepStart = new ResolvedTwoStep(lett[maxj][1 - maxk], lett[maxj][maxk], maxInd);
                }
            }
            return cscore;
        }

        /// <summary>
        /// Same search as for the start link but on the last node's complement, subtracting the
        /// residue mass; here the residue that hit the peak is stored as aaind1.
        /// </summary>
        private double CloseEndTwoStep(DenovoScore ds, SpecInfo si)
        {
            var cscore = 0.0;
            if (isTwoStepEnd)
            {
                var node = Nodes[Nodes.Count - 1];
                var ind = aaIndEnd;
                var lett = ds.diind[ind];
                var xx = si.fragmentMasses[node];
                var complEnd = GetComplementMass(xx, si.peptideMass);
                var maxInt = 0.0;
                var maxj = -1;
                var maxk = -1;
                var maxInd = -1;
                for (var j = 0; j < lett.Length; j++)
                {
                    for (var k = 0; k < 2; k++)
                    {
                        for (var i = 0; i < ds.aamass[lett[j][k]].Length; i++)
                        {
                            var c = complEnd - ds.aamass[lett[j][k]][i];
                            var ind1 = si.fragmentMasses.ClosestIndex(c);
                            if (Nodes.BinarySearch(ind1) >= 0)
                            {
                                ind1 = NextToClosestIndex(si.fragmentMasses, c, ind1);
                                if (Nodes.BinarySearch(ind1) >= 0) continue;
                            }
                            if (ind1 >= 0 && si.MassMatch(si.fragmentMasses[ind1], c, ind1, ind1))
                            {
                                var cc = si.intensityScores[ind1];
                                if (cc > maxInt)
                                {
                                    maxInt = cc;
                                    maxj = j;
                                    maxk = k;
                                    maxInd = ind1;
                                }
                            }
                        }
                    }
                }
                if (maxInt > 0)
                {
                    cscore += 2 * ds.oneStepScore - ds.twoStepScore + maxInt;
                    resolvedTwoStepEnd = new ResolvedTwoStep(lett[maxj][maxk], lett[maxj][1 - maxk], maxInd);
                }
            }
            return cscore;
        }

        /// <summary>
        /// Tries to split each internal dipeptide step using the complement of the node before it,
        /// with the same bonus and residue order as CloseEndTwoStep.
        /// </summary>
        private double CloseInternalTwoSteps(DenovoScore ds, SpecInfo si, IDictionary<Tuple<int, int>, int[][][]> indexCache)
        {
            var cscore = 0.0;
            for (var i = 0; i < aaInds.Count; i++)
            {
                if (isTwoStep[i])
                {
                    var node = Nodes[i];
                    var ind = aaInds[i];
                    var p = new Tuple<int, int>(node, ind);
                    var lett = ds.diind[ind];
                    var xx = si.fragmentMasses[node];
                    var complStart = GetComplementMass(xx, si.peptideMass);
                    var maxInt = 0.0;
                    var maxj = -1;
                    var maxk = -1;
                    var maxInd = -1;
                    // Peak lookups come from the cache keyed by (node, dipeptide index), so other
                    // paths through the same node and step reuse them.
                    var ind1 = GetIndices(p, lett, ds, complStart, si.fragmentMasses, indexCache);
                    for (var j = 0; j < ind1.Length; j++)
                    {
                        for (var k = 0; k < 2; k++)
                        {
                            for (var l = 0; l < ind1[j][k].Length; l++)
                            {
                                var ind2 = ind1[j][k][l];
                                // Unlike the terminal searches, no neighbouring peak is tried when
                                // the cached peak is already a node.
                                if (Nodes.BinarySearch(ind2) >= 0)
                                {
                                    continue;
                                }
                                var c = complStart - ds.aamass[lett[j][k]][l];
                                if (ind2 >= 0 && si.MassMatch(si.fragmentMasses[ind2], c, ind2, ind2))
                                {
                                    var cc = si.intensityScores[ind2];
                                    if (cc > maxInt)
                                    {
                                        maxInt = cc;
                                        maxj = j;
                                        maxk = k;
                                        maxInd = ind2;
                                    }
                                }
                            }
                        }
                    }
                    if (maxInt > 0)
                    {
                        cscore += 2 * ds.oneStepScore - ds.twoStepScore + maxInt;
                        resolvedTwoSteps.Add(new ResolvedTwoStep(lett[maxj][maxk], lett[maxj][1 - maxk], maxInd));
                    }
                    else
                    {
                        resolvedTwoSteps.Add(null);
                    }
                }
                else
                {
                    // A null entry is still added so that resolvedTwoSteps stays index-aligned
                    // with aaInds.
                    resolvedTwoSteps.Add(null);
                }
            }
            return cscore;
        }

        /// <summary>
        /// Computes, for each candidate residue pair, each residue and each of its masses, the peak
        /// closest to the complement mass minus that residue mass. The key holds only node and step
        /// index, so one cache must not be shared between spectra with different peaks or precursor
        /// masses.
        /// </summary>
        private static int[][][] GetIndices(
            Tuple<int, int> p, IList<int[]> aas, DenovoScore ds, double complStart, double[] masses,
            IDictionary<Tuple<int, int>, int[][][]> indexCache)
        {
            if (!indexCache.ContainsKey(p))
            {
                var indices = new int[aas.Count][][];
                for (var j = 0; j < indices.Length; j++)
                {
                    indices[j] = new int[2][];
                    for (var k = 0; k < 2; k++)
                    {
                        indices[j][k] = new int[ds.aamass[aas[j][k]].Length];
                        for (var l = 0; l < indices[j][k].Length; l++)
                        {
                            var c = complStart - ds.aamass[aas[j][k]][l];
                            indices[j][k][l] = masses.ClosestIndex(c);
                        }
                    }
                }
                indexCache.Add(p, indices);
                return indices;
            }
            return indexCache[p];
        }

        /// <summary>
        /// Returns the matching complementary peak of a node, or -1 when none matches or when both
        /// the closest peak and its nearer neighbour are already nodes.
        /// </summary>
        private int GetComplementIndex(int node, SpecInfo si)
        {
            var mass = GetComplementMass(si.fragmentMasses[node], si.peptideMass);
            var ind = si.fragmentMasses.ClosestIndex(mass);
            if (Nodes.BinarySearch(ind) >= 0)
            {
                ind = NextToClosestIndex(si.fragmentMasses, mass, ind);
                if (Nodes.BinarySearch(ind) >= 0)
                {
                    return -1;
                }
            }
            if (si.MassMatch(si.fragmentMasses[ind], mass, ind, ind))
                return ind;
            return -1;
        }

        /// <summary>
        /// Uses the b/y complement relation b + y = M + 2 protons. Example: a precursor mass of
        /// 1000.0 and a fragment of 400.0 give 600.0 + 2.01455 ≈ 602.01455.
        /// </summary>
        private static double GetComplementMass(double m, double peptideMass)
        {
            return peptideMass - m + 2 * Molecule.massProton;
        }

        /// <summary>
        /// Returns the neighbour of index closer to m, with ties going left. Example: masses [100,
        /// 200, 300], m = 240 and index 1 give dLeft 140 and dRight 60, so 2 is returned. At either
        /// end the only neighbour is returned, and a one-element list returns 0 again.
        /// </summary>
        private static int NextToClosestIndex(IList<double> masses, double m, int index)
        {
            if (index == 0)
            {
                return masses.Count > 1 ? 1 : 0;
            }
            if (index == masses.Count - 1)
            {
                return masses.Count > 1 ? masses.Count - 2 : masses.Count - 1;
            }
            var dLeft = Math.Abs(masses[index - 1] - m);
            var dRight = Math.Abs(masses[index + 1] - m);
            return dRight < dLeft ? index + 1 : index - 1;
        }

        /// <summary>
        /// Builds one string per residue or unresolved dipeptide in path order: start link,
        /// internal steps, end link.
        /// </summary>
        private string[] GetSequenceChars(DenovoScore ds)
        {
            var lett = new List<string>();

            if (aaIndStart != -1)
            {
                if (isTwoStepStart)
                {
                    if (resolvedTwoStepStart != null)
                    {
                        lett.Add(GetAalettString(ds.aalett[resolvedTwoStepStart.aaind1]));
                        lett.Add(GetAalettString(ds.aalett[resolvedTwoStepStart.aaind2]));
                    }
                    else
                    {
                        lett.Add(GetAalettString(ds.dilett[aaIndStart]));
                    }
                }
                else
                {
                    // A start link in the y direction is C-terminal, so it takes the C-terminal
                    // letter table.
                    lett.Add(IsYStart ? GetAalettString(ds.aalettCterm[aaIndStart]) : GetAalettString(ds.aalettNterm[aaIndStart]));
                }
            }

            for (var i = 0; i < aaInds.Count; i++)
            {
                if (isTwoStep[i])
                {
                    if (resolvedTwoSteps[i] != null)
                    {
                        lett.Add(GetAalettString(ds.aalett[resolvedTwoSteps[i].aaind1]));
                        lett.Add(GetAalettString(ds.aalett[resolvedTwoSteps[i].aaind2]));
                    }
                    else
                    {
                        lett.Add(GetAalettString(ds.dilett[aaInds[i]]));
                    }
                }
                else
                {
                    lett.Add(GetAalettString(ds.aalett[aaInds[i]]));
                }
            }

            if (aaIndEnd != -1)
            {
                if (isTwoStepEnd)
                {
                    if (resolvedTwoStepEnd != null)
                    {
                        lett.Add(GetAalettString(ds.aalett[resolvedTwoStepEnd.aaind1]));
                        lett.Add(GetAalettString(ds.aalett[resolvedTwoStepEnd.aaind2]));
                    }
                    else
                    {
                        lett.Add(GetAalettString(ds.dilett[aaIndEnd]));
                    }
                }
                else
                {
                    // An end link in the y direction is N-terminal.
                    lett.Add(isYEnd ? GetAalettString(ds.aalettNterm[aaIndEnd]) : GetAalettString(ds.aalettCterm[aaIndEnd]));
                }
            }

            return lett.ToArray();
        }

        private IEnumerable<string> GetCtermAa(DenovoScore ds)
        {
            return isY ? GetFirstAa(ds) : GetLastAa(ds);
        }

        private IEnumerable<string> GetNtermAa(DenovoScore ds)
        {
            return isY ? GetLastAa(ds) : GetFirstAa(ds);
        }

        /// <summary>
        /// For a resolved end pair, the residue at the path's outer end is aaind2; an unresolved
        /// pair returns the dipeptide strings.
        /// </summary>
        private string[] GetLastAa(DenovoScore ds)
        {
            if (aaIndEnd == -1) return null;
            if (isTwoStepEnd)
                return resolvedTwoStepEnd != null ? ds.aalett[resolvedTwoStepEnd.aaind2] : ds.dilett[aaIndEnd];
            return isYEnd ? ds.aalettNterm[aaIndEnd] : ds.aalettCterm[aaIndEnd];
        }

        /// <summary>
        /// For a resolved start pair, the residue at the path's outer end is aaind1.
        /// </summary>
        private string[] GetFirstAa(DenovoScore ds)
        {
            if (aaIndStart == -1) return null;
            if (isTwoStepStart)
                return resolvedTwoStepStart != null ? ds.aalett[resolvedTwoStepStart.aaind1] : ds.dilett[aaIndStart];
            return IsYStart ? ds.aalettCterm[aaIndStart] : ds.aalettNterm[aaIndStart];
        }

        /// <summary>
        /// Several candidates become a bracketed alternative, for example {"I", "L"} gives "{I|L}";
        /// a single null entry gives an empty string.
        /// </summary>
        private static string GetAalettString(string[] x)
        {
            if (x.Length == 1) return x[0] ?? "";
            return "{" + StringUtils.Concat("|", x) + "}";
        }

        internal string GetSequence(DenovoScore ds)
        {
            var lettString = GetSequenceChars(ds);
            // Reverses the token order so that a y path reads from N- to C-terminus; the
            // characters inside each token, such as a dipeptide string, are left as they are.
            if (isY) Array.Reverse(lettString);
            return StringUtils.Concat("", lettString);
        }

        /// <summary>
        /// Returns 0 when the N-terminal link is present. Otherwise it returns the mass between the
        /// peptide's N-terminus and the path's N-terminal peak, taken from the complement of the
        /// last node for y paths or from the first node minus a proton for b paths.
        /// </summary>
        internal double GetNTermMass(SpecInfo si)
        {
            if (isY)
            {
                if (aaIndEnd != -1) return 0;
                return si.peptideMass - si.fragmentMasses[Nodes[Nodes.Count - 1]] + Molecule.massProton;
            }
            if (aaIndStart != -1) return 0;
            return si.fragmentMasses[Nodes[0]] - Molecule.massProton;
        }

        /// <summary>
        /// Returns 0 when the C-terminal link is present; otherwise it derives the C-terminal mass
        /// from the first node for y paths or from the complement of the last node for b paths.
        /// </summary>
        internal double GetCTermMass(SpecInfo si)
        {
            if (isY)
            {
                if (aaIndStart != -1) return 0;
                return si.fragmentMasses[Nodes[0]] - Molecule.massProton - 2*Molecule.massH - Molecule.massProton;
            }
            if (aaIndEnd != -1) return 0;
            return si.peptideMass - si.fragmentMasses[Nodes[Nodes.Count - 1]] + Molecule.massProton - 2 * Molecule.massH -
                   Molecule.massProton;
        }

        /// <summary>
        /// Sets the end link, which adds no node, and adds its score to SumScore.
        /// </summary>
        internal void AddLast(int lastOneStep, double linkScore, int oneStepTarget, bool isy, bool twoStep)
        {
            aaIndEnd = lastOneStep;
            isTwoStepEnd = twoStep;
            linkScoreEnd = linkScore;
            isYEnd = isy;
            SumScore += linkScore;
        }
    }
}
