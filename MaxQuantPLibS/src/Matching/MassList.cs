/*
 * Groups measurements of one feature across raw files into a single entry that keeps an
 * error-weighted average mass, a running mean calibrated time, an optional sequence hash, a
 * fraction range and, per file, the file index and multiplet id. Add merges a new measurement into
 * these running values, while AddFdr only records the file and label in separate FDR lists. The
 * lookup methods binary-search the file index lists, so entries must be added in ascending file
 * index order. Write and the BinaryReader constructor share one fixed field order, and Dispose
 * empties all lists so the object cannot be used afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MaxQuantPLibS.Matching
{
    public class MassList : IDisposable {
        private readonly byte charge;
        /// <summary>
        /// Zero means no sequence is known yet; Add adopts the first nonzero hash it is given and
        /// afterwards rejects any other nonzero hash.
        /// </summary>
        public int sequenceHash;
        /// <summary>
        /// short.MaxValue in fractionMin and fractionMax marks that no fraction has been recorded
        /// yet.
        /// </summary>
        private short fractionMin;
        private short fractionMax;

        public double AvMass { get; private set; }
        public double AvCalibTime { get; private set; }
        public double MassErr { get; private set; }
        public MassListPeptideInfo PeptideInfo { get; set; }
        /// <summary>
        /// fileIndex and multipletId are parallel, so position j in both describes the same merged
        /// measurement; fileIndexFdr and multipletIdFdr are parallel in the same way.
        /// </summary>
        private List<ushort> fileIndex = new List<ushort>();
        private List<int> multipletId = new List<int>();
        private List<ushort> fileIndexFdr = new List<ushort>();
        private List<int> multipletIdFdr = new List<int>();

        public MassList(double mass, double err, double calibTime, int fileIndex, int multipletId, int sequenceHash, short fractionMin, short fractionMax, byte charge) {
            this.AvMass = mass;
            this.MassErr = err;
            this.AvCalibTime = calibTime;
            // File indices are stored as ushort, so they must lie in 0..65535.
            this.fileIndex.Add((ushort)fileIndex);
            this.multipletId.Add(multipletId);
            this.sequenceHash = sequenceHash;
            // Negative fractions are mapped to the short.MaxValue marker, so Add later treats the
            // range as empty and takes the first real fraction as both bounds.
            this.fractionMin = fractionMin >= 0 ? fractionMin : short.MaxValue;
            this.fractionMax = fractionMax >= 0 ? fractionMax : short.MaxValue;
            this.charge = charge;
        }

        public MassList(BinaryReader reader)
        {
            // A true flag means no PeptideInfo follows in the stream.
            bool isnull = reader.ReadBoolean();
            if (!isnull)
            {
                PeptideInfo = new MassListPeptideInfo(reader);
            }
            if (true)
            {
                // The four lists are read in the order fileIndex, fileIndexFdr, multipletId,
                // multipletIdFdr, each as an Int32 count followed by its items; this must match
                // Write exactly or every later field is misread.
                int length = reader.ReadInt32();
                fileIndex = new List<ushort>();
                for (int i = 0; i < length; i++)
                {
                    fileIndex.Add(reader.ReadUInt16());
                }
            }
            if (true)
            {
                int length = reader.ReadInt32();
                fileIndexFdr = new List<ushort>();
                for (int i = 0; i < length; i++)
                {
                    fileIndexFdr.Add(reader.ReadUInt16());
                }
            }
            if (true)
            {
                int length = reader.ReadInt32();
                multipletId = new List<int>();
                for (int i = 0; i < length; i++)
                {
                    multipletId.Add(reader.ReadInt32());
                }
            }
            if (true)
            {
                int length = reader.ReadInt32();
                multipletIdFdr = new List<int>();
                for (int i = 0; i < length; i++)
                {
                    multipletIdFdr.Add(reader.ReadInt32());
                }
            }
            this.AvMass = reader.ReadDouble();
            this.MassErr = reader.ReadDouble();
            this.AvCalibTime = reader.ReadDouble();
            this.charge = reader.ReadByte();
            this.sequenceHash = reader.ReadInt32();
            this.fractionMin = reader.ReadInt16();
            this.fractionMax = reader.ReadInt16();
        }

        /// <summary>
        /// Writes the null flag and PeptideInfo, the four counted lists, then mass, error, time,
        /// the charge byte, the hash and the two Int16 fraction bounds, in the order the
        /// BinaryReader constructor expects.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            bool isnull = this.PeptideInfo == null;
            writer.Write(isnull);
            if (!isnull)
            {
                this.PeptideInfo.Write(writer);
            }
            writer.Write(fileIndex.Count);
            foreach (ushort i in fileIndex)
            {
                writer.Write(i);
            }
            writer.Write(fileIndexFdr.Count);
            foreach (ushort i in fileIndexFdr)
            {
                writer.Write(i);
            }
            writer.Write(multipletId.Count);
            foreach (int i in multipletId)
            {
                writer.Write(i);
            }
            writer.Write(multipletIdFdr.Count);
            foreach (int i in multipletIdFdr)
            {
                writer.Write(i);
            }
            writer.Write(AvMass);
            writer.Write(MassErr);
            writer.Write(AvCalibTime);
            writer.Write(charge);
            writer.Write(sequenceHash);
            writer.Write(fractionMin);
            writer.Write(fractionMax);
        }

        /// <summary>
        /// Counts only the merged measurements; CountIncludeFdr also counts the FDR entries.
        /// </summary>
        internal int Count { get { return fileIndex.Count; } }

        internal int CountIncludeFdr { get { return fileIndex.Count + fileIndexFdr.Count; } }

        /// <summary>
        /// FDR ones can be added without checks.
        /// </summary>
        public void AddFdr(double mass, double err, double time, int fileIndex1, int labelIndex, int sequenceHash1, short fraction, bool hasFractions)
        {
            // FDR entries leave mass, error, time, hash and fractions unchanged and skip the
            // sequence check.
            fileIndexFdr.Add((ushort)fileIndex1);
            multipletIdFdr.Add(labelIndex);
        }

        public bool Add(double mass, double err, double time, int fileIndex1, int labelIndex, int sequenceHash1, short fraction, bool hasFractions)
        {
            // A conflicting nonzero hash rejects the measurement before any state changes, so a
            // false result leaves the list as it was.
            if (sequenceHash != 0 && sequenceHash1 != 0 && sequenceHash1 != sequenceHash)
            {
                return false;
            }
            if (sequenceHash == 0)
            {
                sequenceHash = sequenceHash1;
            }
            // Inverse-variance weighting: with AvMass 1000, MassErr 0.002 and a new mass of
            // 1000.003 with err 0.001, the result is (4e-6*1000.003 + 1e-6*1000)/5e-6 = 1000.0024,
            // and the combined error 0.002*0.001/sqrt(5e-6) is about 0.00089, smaller than either
            // input.
            double newMass = (MassErr * MassErr * mass + err * err * AvMass) / (MassErr * MassErr + err * err);
            double newErr = (MassErr * err / Math.Sqrt(MassErr * MassErr + err * err));
            int length = fileIndex.Count;
            // Running mean over the merged entries: with two entries averaging 30 and a new time
            // of 33, the result is (2*30+33)/3 = 31.
            double newTime = (length * AvCalibTime + time) / (length + 1.0);
            this.AvCalibTime = newTime;
            this.AvMass = newMass;
            this.MassErr = newErr;
            fileIndex.Add((ushort)fileIndex1);
            multipletId.Add(labelIndex);
            if (hasFractions)
            {
                // When no fraction has been recorded yet, both bounds take the new fraction; after
                // that, the range only widens, and a short.MaxValue fraction is ignored.
                if (fractionMin == short.MaxValue)
                {
                    fractionMin = fraction;
                    fractionMax = fraction;
                }
                else if (fraction != short.MaxValue)
                {
                    if (fraction < fractionMin)
                    {
                        fractionMin = fraction;
                    }
                    if (fraction > fractionMax)
                    {
                        fractionMax = fraction;
                    }
                }
            }
            return true;
        }

        internal int GetFileIndex(int j)
        {
            return fileIndex[j];
        }

        public int GetMultipletIndex(int j) {
            return multipletId[j];
        }

        public int GetIndexFromFileIndex(int fileInd) {
            // List.BinarySearch needs fileIndex in ascending order; any negative result, meaning
            // not found, becomes -1.
            int i = fileIndex.BinarySearch((ushort)fileInd);
            if (i >= 0) {
                return i;
            }
            return -1;
        }

        /// <summary>
        /// Looks in the regular entries first and falls back to the FDR entries, returning -1 when
        /// neither holds the file.
        /// </summary>
        public int GetMultipletIndexFromFileIndexFdr(int fileInd) {
            int i = GetIndexFromFileIndex(fileInd);
            if (i >= 0)
            {
                return multipletId[i];
            }
            else
            {
                int j = fileIndexFdr.BinarySearch((ushort)fileInd);
                if (j >= 0)
                {
                    return multipletIdFdr[j];
                }
            }
            return -1;
        }

        public bool ContainsFileIndex(int fileInd) {
            return fileIndex.BinarySearch((ushort)fileInd) >= 0;
        }

        public bool ContainsFileIndexFdr(int fileInd) {
            if (fileIndex.BinarySearch((ushort)fileInd) >= 0) {
                return true;
            }
            return fileIndexFdr.BinarySearch((ushort)fileInd) >= 0;
        }

        /// <summary>
        /// Disposes PeptideInfo and sets the lists to null, so any later member call that touches a
        /// list throws.
        /// </summary>
        public void Dispose()
        {
            if (PeptideInfo != null)
            {
                PeptideInfo.Dispose();
            }
            fileIndex.Clear();
            fileIndex = null;
            multipletId.Clear();
            multipletId = null;
            fileIndexFdr.Clear();
            fileIndexFdr = null;
            multipletIdFdr.Clear();
            multipletIdFdr = null;
        }

        internal bool MatchesSliceClose(short slice)
        {
            // A slice of short.MaxValue matches everything; any other slice must lie inside the
            // recorded range.
            return slice == short.MaxValue || (slice >= fractionMin && slice <= fractionMax);
        }

        public bool MatchesSlice(short slice) {
            if (slice == short.MaxValue) {
                return true;
            }
            // Allows one fraction of slack on each side, so a range 3..5 matches slices 2 through
            // 6, while MatchesSliceClose accepts only 3 through 5.
            return slice >= fractionMin - 1 && slice <= (fractionMax + 1);
        }

        public int Charge { get { return charge; } }
    }
}
