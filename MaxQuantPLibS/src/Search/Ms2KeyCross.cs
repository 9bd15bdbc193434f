/*
 * Acts as a value key combining the mass analyzer, fragmentation type, signal type and an
 * identification class. Its Equals and GetHashCode compare these four fields, so it works as a
 * dictionary or hash-set key. The constructor collapses the crosslink identification type to class
 * 0 or 1 through GetIdentificationClass. Keys built from different crosslink types that map to the
 * same class are therefore equal.
 */
using System;
using BaseLibS.Ms;
using MsLib.Search;
using MsLib.Util;
using MsLib.Fragment;

namespace MaxQuantPLibS.Search {
    public class Ms2KeyCross {
        private readonly MassAnalyzerEnum massAnalyzer;
        private readonly FragmentationTypeEnum fragmentationType;
        private readonly SignalType signalType;
        /// <summary>
        /// Caches the hash lazily, with 0 meaning not yet computed. A key whose combined hash
        /// really is 0 is recomputed on each call, with the same result.
        /// </summary>
        private int hash;

        public byte IdentificationClass { get; }

        public Ms2KeyCross(MassAnalyzerEnum massAnalyzer, FragmentationTypeEnum fragmentationType,
            SignalType signalType, CrosslinkIdentificationType crosslinkIdentificationType) {
            this.massAnalyzer = massAnalyzer;
            this.fragmentationType = fragmentationType;
            this.signalType = signalType;
            this.IdentificationClass = GetIdentificationClass(crosslinkIdentificationType);
        }
        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            // Requires the exact type, so an instance of a derived class never equals a
            // Ms2KeyCross.
            return obj.GetType() == typeof(Ms2KeyCross) && Equals((Ms2KeyCross)obj);
        }

        public bool Equals(Ms2KeyCross other) {
            if (ReferenceEquals(null, other)) {
                return false;
            }
            if (ReferenceEquals(this, other)) {
                return true;
            }
            // Compares the same four fields that GetHashCode combines, so equal keys always hash
            // equally.
            return Equals(other.massAnalyzer, massAnalyzer) && Equals(other.fragmentationType, fragmentationType) && Equals(other.signalType, signalType) && Equals(other.IdentificationClass, IdentificationClass);
        }

        public override int GetHashCode() {
            if (hash == 0) {
                // Combines the fields by multiplying by 397 and XOR-ing; unchecked int overflow
                // only wraps around.
                hash = massAnalyzer.GetHashCode();
                hash = (hash * 397) ^ fragmentationType.GetHashCode();
                hash = (hash * 397) ^ signalType.GetHashCode();
                hash = (hash * 397) ^ IdentificationClass.GetHashCode();
            }
            return hash;
        }

        /// <summary>
        /// Any crosslink type not listed throws ArgumentOutOfRangeException, so a new enum member
        /// must be added here or the constructor will throw.
        /// </summary>
        public static byte GetIdentificationClass(CrosslinkIdentificationType type) {
            switch (type) {
                // All inter-link types share class 0 and all intra-link types share class 1, as do
                // the hit types of the FDR (linked pairs; single peptides with or without links).
                case CrosslinkIdentificationType.protein:
                case CrosslinkIdentificationType.interProtein:
                case CrosslinkIdentificationType.intraProtein:
                case CrosslinkIdentificationType.InterLinks:
                    return 0;
                case CrosslinkIdentificationType.InterDeadOnePep1:
                    return 0;
                case CrosslinkIdentificationType.InterDeadOnePep2:
                    return 0;
                case CrosslinkIdentificationType.InterDeadTwoPeps:
                    return 0;
                case CrosslinkIdentificationType.single:
                case CrosslinkIdentificationType.monolink:
                case CrosslinkIdentificationType.looplink:
                case CrosslinkIdentificationType.monoAndLooplink:
                case CrosslinkIdentificationType.IntraLinks:
                    return 1;
                case CrosslinkIdentificationType.IntraDeadOnePep1:
                    return 1;
                case CrosslinkIdentificationType.IntraDeadOnePep2:
                    return 1;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
