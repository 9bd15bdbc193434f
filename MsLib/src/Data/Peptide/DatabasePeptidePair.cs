/*
 * Represents one database peptide, or two peptides held together with link counts and a link mass,
 * and writes it to or reads it from a binary stream. Write and Read use the same layout: Peptide1,
 * then a flag, and when the flag is set, the two link counts, the link mass, a second flag and
 * optionally Peptide2. Key and MonoisotopicMass both add the peptide masses and LinkMass, and the
 * merge code uses Key to order and match records. ApplyVarMods branches on IsLinked: unlinked
 * pairs pass everything to Peptide1, and linked pairs yield a single entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using MsLib.Data.ModPep;

namespace MsLib.Data.Peptide
{
    public class DatabasePeptidePair
    {
        public DatabasePeptide Peptide1 { get; set; }
        public DatabasePeptide Peptide2 { get; set; }
        /// <summary>
        /// ushort.MaxValue here is the marker for "no link data". Write checks it to decide whether
        /// to emit the link block.
        /// </summary>
        public ushort SaturatedLinkCount { get; set; }
        public ushort UnsaturatedLinkCount { get; set; }
        public double LinkMass { get; set; }

        /// <summary>
        /// Both counts start at the marker value, so a record read without a link block keeps that
        /// state if it is written again.
        /// </summary>
        private DatabasePeptidePair() // Only for creating instance in Read.
        {
            SaturatedLinkCount = ushort.MaxValue;
            UnsaturatedLinkCount = ushort.MaxValue;
        }

        /// <summary>
        /// Wraps a single peptide. Peptide2 stays null and the counts hold the marker, so Write
        /// emits only Peptide1 and a false flag.
        /// </summary>
        public DatabasePeptidePair(DatabasePeptide peptide)
        {
            Peptide1 = peptide;
            SaturatedLinkCount = ushort.MaxValue;
            UnsaturatedLinkCount = ushort.MaxValue;
        }
        /// <summary>
        /// The arguments are stored in invariant-culture order of Sequence, so (A,B) and (B,A) give
        /// the same Peptide1, Peptide2 and Key. Both arguments must be non-null. The counts are set
        /// to 0 rather than the marker, so Write always emits the link block for pairs built here.
        /// </summary>
        public DatabasePeptidePair(DatabasePeptide peptide1, DatabasePeptide peptide2)
        {
            if (String.Compare(peptide1.Sequence, peptide2.Sequence, StringComparison.InvariantCulture) > 0)
            {
                Peptide1 = peptide2;
                Peptide2 = peptide1;
            }
            else
            {
                Peptide1 = peptide1;
                Peptide2 = peptide2;
            }
            SaturatedLinkCount = 0;
            UnsaturatedLinkCount = 0;
        }

        /// <summary>
        /// Sum of masses plus LinkMass, the two sequences (the second is null for a single peptide)
        /// and both counts. MergeFilesPeptide uses its Equals and CompareTo.
        /// </summary>
        internal PeptideSetKey Key
        {
            get
            {
                return Peptide2 == null
                    ? new PeptideSetKey(Peptide1.MonoisotopicMass + LinkMass, Peptide1.Sequence, null, SaturatedLinkCount, UnsaturatedLinkCount)
                    : new PeptideSetKey(Peptide1.MonoisotopicMass + Peptide2.MonoisotopicMass + LinkMass, Peptide1.Sequence, Peptide2.Sequence, SaturatedLinkCount, UnsaturatedLinkCount);
            }
        }

        public IList<DatabaseModifiedPeptidePair> ApplyVarMods(Modification[] vvMods, bool hasAddtlVarMods,
            Modification[][] addlVmods, int[][] additionalProteinIndices,
            Modification[] vMods, Modification[] mMods, Modification2[][] lMods,
            long index, bool hasDependentMods, Modification2[][][] dependentMods, int maxMods,
            Dictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Linked means a non-zero LinkMass. This test is separate from the count marker that
            // Write checks.
            if (IsLinked)
            {
                return ApplyVarModsLinked(vvMods, hasAddtlVarMods, addlVmods, additionalProteinIndices, vMods, mMods, lMods,
                    index, hasDependentMods, dependentMods, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod);
            }
            return Peptide1.ApplyVarMods(vvMods, hasAddtlVarMods, addlVmods, additionalProteinIndices, vMods, mMods, lMods,
                index, hasDependentMods, dependentMods, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod);
        }

        internal bool IsLinked
        {
            get { return LinkMass != 0; }
        }

        public double MonoisotopicMass
        {
            get
            {
                // For example, 1000.5 + 800.25 with LinkMass 138.0 gives 1938.75. A single peptide
                // contributes only its own mass plus LinkMass.
                double result = Peptide1.MonoisotopicMass + LinkMass;
                if (Peptide2 != null)
                {
                    result += Peptide2.MonoisotopicMass;
                }
                return result;
            }
        }

        private IList<DatabaseModifiedPeptidePair> ApplyVarModsLinked(Modification[] vvMods, bool hasAddtlVarMods,
            Modification[][] addlVmods, int[][] additionalProteinIndices,
            Modification[] vMods, Modification[] mMods, Modification2[][] lMods,
            long index, bool hasDependentMods, Modification2[][][] dependentMods, int maxMods,
            Dictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Produces exactly one entry: the pair's combined mass, with 0 in the third argument
            // where the unlinked path passes a modification hash.
            return new List<DatabaseModifiedPeptidePair> { new DatabaseModifiedPeptidePair(index, MonoisotopicMass, 0) };
        }

        /// <summary>
        /// Returns null on EndOfStreamException, which callers treat as end of data. A record cut
        /// off partway through also yields null.
        /// </summary>
        public static DatabasePeptidePair Read(BinaryReader reader)
        {
            try
            {
                var result = new DatabasePeptidePair { Peptide1 = DatabasePeptide.Read(reader) };
                bool isLinked = reader.ReadBoolean();
                if (isLinked)
                {
                    result.SaturatedLinkCount = reader.ReadUInt16();
                    result.UnsaturatedLinkCount = reader.ReadUInt16();
                    result.LinkMass = reader.ReadDouble();
                    // The second flag, written by Write, says whether a Peptide2 record follows.
                    bool isLink =  reader.ReadBoolean();
                    if (isLink)
                    {
                        result.Peptide2 = DatabasePeptide.Read(reader);
                    }

                }
                
                return result;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }
        /// <summary>
        /// Both peptides are sorted. Peptide2 is skipped when absent.
        /// </summary>
        public void SortProteinIndices()
        {
            Peptide1.SortProteinIndices();
            if (Peptide2 != null)
            {
                Peptide2.SortProteinIndices();
            }
        }

        internal void Write(BinaryWriter writer)
        {

            Peptide1.Write(writer);
            // The link block is emitted whenever SaturatedLinkCount is not the marker, and this
            // does not depend on LinkMass.
            bool isLinked = SaturatedLinkCount != ushort.MaxValue;
            writer.Write(isLinked);
            if (isLinked)
            {
                writer.Write(SaturatedLinkCount);
                writer.Write(UnsaturatedLinkCount);
                writer.Write(LinkMass);
                bool isLink = Peptide2 != null;
                writer.Write(isLink);
                if (isLink)
                {
                    Peptide2.Write(writer);
                }
                
            }
        }
    }
}
