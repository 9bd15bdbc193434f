/*
 * Searches depth first for the highest-scoring de novo sequence path through the step graph in
 * PossibleSteps. Recur extends a path by every one-step and, up to a cap, every two-step leaving
 * its last node, recursing on each extension. It also tries closing the path with each terminal
 * step that lands on that node. Any path with a positive last score is fully scored by
 * CalcAdditionalScores using the spectrum, score tables, enzymes and the index cache, and becomes
 * BestPath if it beats the current best.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;

namespace MaxQuantPLibS.Denovo {
    public class DenovoRecurrence {
        /// <summary>
        /// Caps how many two-step extensions one path may hold; it is checked against
        /// InternalTwoStepCount before branching into two-steps.
        /// </summary>
        private const int maxInternalTwoStepCount = 3;

        private readonly SpecInfo si;
        private readonly PossibleSteps ps;
        private readonly DenovoScore ds;

        private readonly Enzyme[] enzymes;
        private readonly EnzymeMode enzymeMode;
        /// <summary>
        /// Supplied by the caller and passed unchanged to every CalcAdditionalScores call.
        /// </summary>
        private readonly Dictionary<Tuple<int, int>, int[][][]> indexCache;
        private readonly double probNorm;
        internal SequencePath BestPath { get; private set; }

        internal DenovoRecurrence(PossibleSteps ps, SpecInfo si, DenovoScore ds, Enzyme[] enzymes,
            EnzymeMode enzymeMode, double probNorm, Dictionary<Tuple<int, int>, int[][][]> indexCache) {
            this.si = si;
            this.ps = ps;
            this.ds = ds;
            this.enzymes = enzymes;
            this.enzymeMode = enzymeMode;
            this.probNorm = probNorm;
            this.indexCache = indexCache;
        }

        internal void Recur(SequencePath path) {
            // A path is scored and compared only when its last score is positive, but it is
            // extended below in either case.
            if (path.LastScore > 0) {
                path.CalcAdditionalScores(si, ps, ds, indexCache, enzymes, enzymeMode, probNorm);
                // The strict comparison keeps the earlier path when scores tie.
                if (BestPath == null || path.TotalScore > BestPath.TotalScore) {
                    BestPath = path;
                }
            }
            int lastNode = path.LastNode;
            for (int i = 0; i < ps.oneSteps[lastNode].Length; i++) {
                // Each extension is added to a clone, not to path, which is used again for the
                // remaining siblings and the terminal steps tried afterwards.
                var np = (SequencePath) path.Clone();
                np.Add(ps.oneSteps[lastNode][i], ps.oneStepScores[lastNode][i], ps.oneStepTargets[lastNode][i],
                    false);
                Recur(np);
            }
            if (path.InternalTwoStepCount < maxInternalTwoStepCount) {
                for (int i = 0; i < ps.twoSteps[lastNode].Length; i++) {
                    var np = (SequencePath) path.Clone();
                    np.Add(ps.twoSteps[lastNode][i], ps.twoStepScores[lastNode][i], ps.twoStepTargets[lastNode][i],
                        true);
                    Recur(np);
                }
            }
            for (int i = 0; i < ps.lastOneSteps.Length; i++) {
                if (path.LastNode == ps.lastOneStepTargets[i]) {
                    // Once a path has a start, a terminal step may close it only if that step's y
                    // flag matches the path's IsYStart.
                    if (path.HasStart) {
                        if (path.IsYStart != ps.lastOneStepIsy[i]) {
                            continue;
                        }
                    }
                    var np = (SequencePath) path.Clone();
                    np.AddLast(ps.lastOneSteps[i], ps.lastOneStepScores[i], ps.lastOneStepTargets[i],
                        ps.lastOneStepIsy[i], false);
                    // Closed paths are scored here but never passed to Recur, so a terminal step
                    // ends that branch.
                    if (np.LastScore > 0) {
                        np.CalcAdditionalScores(si, ps, ds, indexCache, enzymes, enzymeMode, probNorm);
                        if (BestPath == null || np.TotalScore > BestPath.TotalScore) {
                            BestPath = np;
                        }
                    }
                }
            }
            for (int i = 0; i < ps.lastTwoSteps.Length; i++) {
                if (path.LastNode == ps.lastTwoStepTargets[i]) {
                    if (path.HasStart) {
                        if (path.IsYStart != ps.lastTwoStepIsy[i]) {
                            continue;
                        }
                    }
                    var np = (SequencePath) path.Clone();
                    np.AddLast(ps.lastTwoSteps[i], ps.lastTwoStepScores[i], ps.lastTwoStepTargets[i],
                        ps.lastTwoStepIsy[i], true);
                    if (np.LastScore > 0) {
                        np.CalcAdditionalScores(si, ps, ds, indexCache, enzymes, enzymeMode, probNorm);
                        if (BestPath == null || np.TotalScore > BestPath.TotalScore) {
                            BestPath = np;
                        }
                    }
                }
            }
        }
    }
}
