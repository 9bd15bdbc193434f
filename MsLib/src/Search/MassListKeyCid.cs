/*
 * Builds a key that identifies one peptide's CID mass-list settings by value: the peptide index,
 * which variable modifications sit at which positions, the terminal modifications, the charge and
 * loss flags, and the residues with fixed masses. The constructor packs the modification state
 * into one compact array. Equals and GetHashCode read the same fields, so keys built from equal
 * inputs match in hashed collections. The hash is cached after its first computation, and Dispose
 * clears that cache along with the arrays.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;

namespace MsLib.Search
{
    internal class MassListKeyCid : MassListKey
    {
        private readonly bool neutralLoss, secondLoss;

        internal MassListKeyCid(long peptideIndex, PeptideModificationState varMods, bool higherCharges, bool neutralLoss, bool secondLoss, char[] fixedMassesAas)
        {
            this.peptideIndex = peptideIndex;
            this.higherCharges = higherCharges;
            this.neutralLoss = neutralLoss;
            this.secondLoss = secondLoss;
            this.fixedMassesAas = fixedMassesAas;
            nTermModification = varMods.NTermModification;
            cTermModification = varMods.CTermModification;

            // Only positions that carry a modification are kept, because a slot holding
            // ushort.MaxValue means no modification there. For Modifications = {MaxValue, 5,
            // MaxValue, 7}, the values list gets 5 and 7 and the index list gets 1 and 3.
            var modMaxPepLengths = new List<ushort>();
            var modIndsOffsets = new List<ushort>();
            for (var j = 0; j < varMods.Modifications.Length; j++)
            {
                if (varMods.Modifications[j] == ushort.MaxValue)
                    continue;
                modIndsOffsets.Add((ushort)j);
                modMaxPepLengths.Add(varMods.Modifications[j]);
            }
            var concatenated = ArrayUtils.Concat(modMaxPepLengths, modIndsOffsets);
            // When no position is modified, the encoded array is not stored, so unmodified
            // peptides compare through the both-null branch of Equals.
            if (concatenated.Length > 0)
                encodedMods = concatenated;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The exact type check means an instance of a derived type never equals a
            // MassListKeyCid.
            return obj.GetType() == typeof(MassListKeyCid) && Equals((MassListKeyCid)obj);
        }

        public override void Dispose()
        {
            // Resetting the cached hash makes GetHashCode recompute it from the now-null arrays.
            hash = 0;
            fixedMassesAas = null;
            encodedMods = null;
        }

        internal bool Equals(MassListKeyCid other)
        {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Encoded modifications are compared element by element, and a null array matches only
            // another null array. Every field read here is also mixed into GetHashCode, so equal
            // keys get equal hashes.
            return other.peptideIndex == peptideIndex && (other.encodedMods == null && encodedMods == null || other.encodedMods != null && encodedMods != null && other.encodedMods.SequenceEqual(encodedMods)) &&
                   other.higherCharges == higherCharges &&
                   other.neutralLoss == neutralLoss &&
                   other.secondLoss == secondLoss &&
                   ArrayUtils.EqualArrays(other.fixedMassesAas, fixedMassesAas) &&
                   other.nTermModification == nTermModification &&
                   other.cTermModification == cTermModification;
        }

        public override int GetHashCode()
        {
            // Zero marks the cache as empty, so a key whose computed hash is itself zero
            // recomputes it on every call.
            if (hash == 0)
            {
                unchecked
                {
                    int hashCode = peptideIndex.GetHashCode();
                    if (encodedMods != null)
                        foreach (var mod in encodedMods)
                            hashCode = (hashCode * 397) ^ mod.GetHashCode();
                    hashCode = (hashCode * 397) ^ higherCharges.GetHashCode();
                    hashCode = (hashCode * 397) ^ neutralLoss.GetHashCode();
                    hashCode = (hashCode * 397) ^ secondLoss.GetHashCode();
                    hashCode = (hashCode * 397) ^ nTermModification.GetHashCode();
                    hashCode = (hashCode * 397) ^ cTermModification.GetHashCode();
                    if (fixedMassesAas != null)
                        foreach (var fixedMass in fixedMassesAas)
                            hashCode = (hashCode * 397) ^ fixedMass.GetHashCode();
                    hash = hashCode;
                }
            }
            return hash;
        }
    }
}
