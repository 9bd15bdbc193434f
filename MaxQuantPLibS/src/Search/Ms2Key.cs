/*
 * Combines a mass analyzer, a fragmentation type and a signal type into an immutable key. Its
 * equality and hash code depend on those three values only, so separately built keys with the same
 * values find the same dictionary entry.
 */
using System;
using BaseLibS.Ms;
using MsLib.Fragment;
using MsLib.Util;

namespace MaxQuantPLibS.Search {
    /// <summary>
    /// Hash key grouping MS/MS spectra by analyzer, fragmentation and signal type, so that score
    /// statistics are collected separately for each kind of spectrum.
    /// </summary>
    public class Ms2Key : IEquatable<Ms2Key> {
        public MassAnalyzerEnum MassAnalyzer { get; }
        public FragmentationTypeEnum FragmentationType { get; }
        public SignalType SignalType { get; }

        public Ms2Key(MassAnalyzerEnum massAnalyzer, FragmentationTypeEnum fragmentationType, SignalType signalType) {
            MassAnalyzer = massAnalyzer;
            FragmentationType = fragmentationType;
            SignalType = signalType;
        }

        public override bool Equals(object obj) {
            return obj is Ms2Key other && Equals(other);
        }

        public bool Equals(Ms2Key other) {
            if (ReferenceEquals(null, other)) {
                return false;
            }
            return other.MassAnalyzer == MassAnalyzer && other.FragmentationType == FragmentationType &&
                   other.SignalType == SignalType;
        }

        public override int GetHashCode() {
            // Folds the three enum values as ((a*397)^b)*397^c. For example a=1, b=2, c=0 gives
            // (397^2)*397 = 399*397 = 158403.
            int hash = (int) MassAnalyzer;
            hash = (hash * 397) ^ (int) FragmentationType;
            hash = (hash * 397) ^ (int) SignalType;
            return hash;
        }

        public override string ToString() {
            return MassAnalyzer + " " + FragmentationType + " " + SignalType;
        }
    }
}
