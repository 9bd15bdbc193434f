/*
 * Describes a requested protein set by its fasta files, decoy strategy, contaminant flag and md5
 * flag, and passes these to a PeptideListController to build the set or to get its path. Equality
 * covers all five settings, with arrays compared element by element. The hash comes from the
 * string that PeptideUtil.GetProteinString builds from the same settings, so instances can act as
 * keys in hash-based collections.
 */
using System;
using BaseLibS.Num;
using MaxQuantLibS.Base;
using MsLib.Data.Peptide;
using MsLib.Decoy;
using BaseLibS.Data;

namespace MaxQuantPLibS.Search
{
    class WishListProtein
    {
        private readonly string[] fastaFiles;
        private readonly string[] fastaFilesPg;
        private readonly DecoyStrategy decoyStrategy;
        private readonly bool includeContamiants;
        private readonly bool disableMd5;

        /// <summary>
        /// The arrays are kept by reference, so later changes to them alter equality and hashing.
        /// </summary>
        internal WishListProtein(string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContamiants, bool disableMd5)
        {
            this.fastaFiles = fastaFiles;
            this.fastaFilesPg = fastaFilesPg;
            this.decoyStrategy = decoyStrategy;
            this.includeContamiants = includeContamiants;
            this.disableMd5 = disableMd5;
        }

        /// <summary>
        /// The fasta files count by their paths.
        /// </summary>
        internal WishListProtein(BaseLibS.Mol.FastaFileInfo[] fastaFiles, BaseLibS.Mol.FastaFileInfo[] fastaFilesPg,
            DecoyStrategy decoyStrategy, bool includeContamiants, bool disableMd5) : this(
            BaseLibS.Mol.FastaFileInfo.ToPaths(fastaFiles), BaseLibS.Mol.FastaFileInfo.ToPaths(fastaFilesPg),
            decoyStrategy, includeContamiants, disableMd5)
        {
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // An exact type check, so an instance of a derived type never equals this one.
            if (obj.GetType() != typeof(WishListProtein))
            {
                return false;
            }
            return Equals((WishListProtein)obj);
        }

        public bool Equals(WishListProtein other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Object.Equals treats two null decoy strategies as equal.
            return ArrayUtils.EqualArrays(other.fastaFiles, fastaFiles) && ArrayUtils.EqualArrays(other.fastaFilesPg, fastaFilesPg) 
                && Object.Equals(other.decoyStrategy, decoyStrategy)
                && other.includeContamiants == includeContamiants
                && other.disableMd5 == disableMd5;
        }

        public override int GetHashCode()
        {
            return PeptideUtil.GetProteinString(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, disableMd5).GetHashCode();
        }

        public void CreateFile(PeptideListController plc, BasicParams mqpar)
        {
            // Each call takes the next temp folder from mqpar; unlike the peptide wish list, no
            // core count or search folder is passed.
            plc.GetProteinSet(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, mqpar.GetNextTempFolder(), false, disableMd5);
        }

        public string GetPath(PeptideListController plc)
        {
            // Uses the same five settings as CreateFile, without the temp folder and the false
            // flag.
            return plc.GetProteinPath(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, disableMd5);
        }
    }
}
