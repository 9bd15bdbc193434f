/*
 * Chooses which other files a given file is compared against for dependent peptides between runs,
 * and returns an empty array when that option is off.
 */
using System;
using System.Collections.Generic;
using MaxQuantPLibS.Basic;

namespace MaxQuantPLibS.Dependent {
    public static class Utils {
        public static int[] GetOtherFileIndices(int fileIndex, MaxQuantParams mqpar) {
            if (!mqpar.dependentPeptidesBetweenRuns) {
                return new int[0];
            }

            var list = new List<int>();
            int pgi = mqpar.ParamGroupIndices[fileIndex];
            string experiment = mqpar.Experiments[fileIndex];
            short fraction = mqpar.Fractions[fileIndex];
            int diff = mqpar.dependentPeptidesFractionDifference;
            // Each filter below is optional and applies only when its setting is on: same
            // parameter group, same experiment, and fraction distance within the allowed
            // difference.
            for (int i = 0; i < mqpar.FilePaths.Length; i++) {
                if (i == fileIndex) {
                    continue;
                }

                if (mqpar.dependentPeptidesWithinParameterGroup && mqpar.ParamGroupIndices[i] != pgi) {
                    continue;
                }

                if (mqpar.dependentPeptidesWithinExperiment && !mqpar.Experiments[i].Equals(experiment)) {
                    continue;
                }

                if (mqpar.dependentPeptidesRestrictFractions) {
                    short otherFraction = mqpar.Fractions[i];
                    // When fractions are restricted, a file is skipped if either its fraction or
                    // the current file's fraction is short.MaxValue.
                    if (otherFraction == short.MaxValue || fraction == short.MaxValue) {
                        continue;
                    }

                    // Example: fraction 3 with a difference of 1 keeps other files at fractions 2,
                    // 3 and 4, and skips a file at 5.
                    if (Math.Abs(otherFraction - fraction) > diff) {
                        continue;
                    }
                }

                list.Add(i);
            }

            return list.ToArray();
        }
    }
}
