/*
 * Rebuilds the ModifiedPeptide that a stored DatabaseModifiedPeptidePair refers to by generating
 * candidate modification states of its DatabasePeptide and returning the first one whose mass, and
 * optionally whose modification hash, matches the record. The search tries the unmodified peptide
 * first, then label-modified variants, then layers the variable modifications on each of these
 * depth-first, one modification type per recursion level, in list order. GetModPep runs the whole
 * search with the given variable modifications and then, if allowed, with the full set, and throws
 * when neither finds a match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Search;

namespace MsLib.Search
{
    public static class ReconstructMods
    {
        /// <summary>
        /// Sentinel used for a residue or terminus that carries no modification.
        /// </summary>
        private const ushort Unmodified = ushort.MaxValue;

        public static ModifiedPeptide GetModPep(DatabaseModifiedPeptidePair dmp, bool useModHash, Modification[] varMods, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods,
            bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods, double[] fixedMasses, char[] fixedMassesAas,
            Modification fixedNtermMod, Modification fixedCtermMod, DatabasePeptide p)
        {
            var rt = GetModifiedPeptide(p, dmp, useModHash, varMods, labelMods, hasDependentMods, dependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            if (rt != null) return rt;
            // The second pass differs from the first only in the modification lists it uses; its
            // result, or null, falls through to the throw.
            if (hasAddVmods) rt = GetModifiedPeptide(p, dmp, useModHash, allVmods, labelMods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            if (rt != null) return rt;
            throw new Exception("Modification reconstruction did not prove to be successful from a given ModifiedPeptide and the sequence it was pointing to.");
        }

        private static ModifiedPeptide GetModifiedPeptide(DatabasePeptide p, DatabaseModifiedPeptidePair dmp, bool useModHash, IList<Modification> varMods, Modification2[][] labelMods, bool hasDependentMods,
            Modification2[][][] dependentMods, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var item = new ModifiedPeptide(p);

            var ar = new[] {item};

            // check non modified peptide
            var rt = CheckList(ar, dmp, useModHash);
            if (rt != null) return rt;

            if (labelMods != null && labelMods.Length > 0)
            {
                // Label variants replace the unmodified candidate, so the variable-modification
                // search below starts from them.
                ar = AndromedaScore.ApplyLabelModifications(ar, labelMods, hasDependentMods, dependentMods, p);
                
                // check label modified peptides
                rt = CheckList(ar, dmp, useModHash);
                if (rt != null) return rt;
            }

            // Each remaining base candidate gets its own depth-first search starting at the first
            // variable modification.
            foreach (var mp in ar)
            {
                rt = CheckVarMods(p, dmp, useModHash, mp, varMods, 0, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                if (rt != null) return rt;
            }

            return null;
        }

        private static ModifiedPeptide CheckVarMods(DatabasePeptide p, DatabaseModifiedPeptidePair dmp, bool useModHash, ModifiedPeptide mp, IList<Modification> varMods,
            int depth, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // An empty modification list, or a depth beyond it, ends the branch with no result.
            if (depth < 0 || depth >= varMods.Count) return null;

            // The returned list starts with mp itself, so candidates that skip this modification
            // type are also kept and carried deeper.
            var newMps = ApplyVariableModification(p, mp, varMods[depth], fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            var rt = CheckList(newMps, dmp, useModHash);
            if (rt != null) return rt;

            // At the last modification type, no deeper level exists; for example, with types A and
            // B, depth 1 applies B to every candidate from depth 0 and then stops.
            if (depth == varMods.Count - 1) return null;

            foreach (var newMp in newMps)
            {
                rt = CheckVarMods(p, dmp, useModHash, newMp, varMods, depth + 1, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                if (rt != null) return rt;
            }

            return null;
        }

        private static ModifiedPeptide CheckList(IEnumerable<ModifiedPeptide> mps, DatabaseModifiedPeptidePair dmp, bool useModHash)
        {
            // Masses must agree within 1e-10, so any difference in how a mass was summed rejects
            // the candidate. When useModHash is set, the hash of the modification state must also
            // equal the stored hash, and the first candidate passing both tests wins.
            return mps.FirstOrDefault(mp => Math.Abs(mp.mass - dmp.mass) < 1e-10 && (!useModHash || mp.modifications.GetHashCode() == dmp.modHash));
        }

        private static IEnumerable<ModifiedPeptide> ApplyVariableModification(DatabasePeptide p, ModifiedPeptide peptide, Modification mod,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            string seq = p.Sequence;
            bool isNterm = p.IsProteinNterm;
            bool isCterm = p.IsProteinCterm;
            var position = mod.Position;
            var fmods = new List<ModifiedPeptide>() {peptide};
            
            if (mod.IsInternal)
            {
                var internalDeltaMass = 0.0;
                // A modification that creates a new terminus also takes over the mass of whatever
                // sits on that terminus: the fixed terminal modification if one exists, otherwise
                // an existing terminal modification that is not a standard variable one.
                switch (mod.NewTerminusType)
                {
                    case NewTerminusType.N_TERM:
                        if (fixedNtermMod != null)
                            internalDeltaMass = fixedNtermMod.DeltaMass;
                        else
                        {
                            var nterm = peptide.modifications.NTermModification;
                            if (nterm != Unmodified)
                            {
                                var m = Tables.ModificationList[nterm];
                                if (!Modification.IsStandardVarMod(m.ModificationType))
                                    internalDeltaMass = m.DeltaMass;
                            }
                        }
                        break;
                    case NewTerminusType.C_TERM:
                        if (fixedCtermMod != null)
                            internalDeltaMass = fixedCtermMod.DeltaMass;
                        else
                        {
                            var cterm = peptide.modifications.CTermModification;
                            if (cterm != Unmodified)
                            {
                                var m = Tables.ModificationList[cterm];
                                if (!Modification.IsStandardVarMod(m.ModificationType))
                                    internalDeltaMass = m.DeltaMass;
                            }
                        }
                        break;
                }
                for (var i = 0; i < mod.AaCount; i++)
                {
                    var aa = mod.GetAaAt(i);
                    
                    // check for fixedMods
                    var c = 0.0;
                    // Isotopic modifications keep the fixed modification's mass; other
                    // modifications replace it, so its mass c is taken off below.
                    if (!mod.IsIsotopicMod)
                    {
                        // BinarySearch requires fixedMassesAas to be sorted, with fixedMasses at
                        // the same indexes.
                        var index = Array.BinarySearch(fixedMassesAas, aa);
                        if (index >= 0)
                            c = fixedMasses[index];
                    }
                    
                    // check for all modified sites that are possible for this internal modification
                    var modifiedPeptides = new List<ModifiedPeptide>();
                    foreach (var vmp in fmods)
                    {
                        var positions = new List<int>();
                        for (var j = 0; j < seq.Length; j++)
                        {
                            // notNterm and notTerm skip the first residue, and notCterm and
                            // notTerm stop before the last one.
                            if ((position == ModificationPosition.notNterm || position == ModificationPosition.notTerm) && j == 0) continue;
                            if ((position == ModificationPosition.notCterm || position == ModificationPosition.notTerm) && j == seq.Length - 1)
                                break;
                            if (seq[j] == aa && vmp.modifications.GetModificationAt(j) == Unmodified)
                                positions.Add(j);
                        }

                        // Variant j marks the first j eligible positions in sequence order;
                        // positions {2, 5, 7} give variants {2}, {2, 5} and {2, 5, 7}, with mass
                        // increased by 1, 2 and 3 times the per-site delta.
                        for (var j = 1; j <= positions.Count; j++)
                        {
                            var newVmp = vmp.Copy();
                            newVmp.mass += j * (mod.DeltaMass + internalDeltaMass - c);
                            for (var l = 0; l < j; l++)
                            {
                                newVmp.modifications.SetModificationAt(positions[l], mod.Index);
                            }
                            modifiedPeptides.Add(newVmp);
                        }
                    }
                    // New variants are added after the pass for this amino acid, so the next amino
                    // acid of the same modification also builds on them.
                    foreach (var vmp in modifiedPeptides) fmods.Add(vmp);
                }
            }
            // && binds tighter than ||, so this holds for anyNterm, or for proteinNterm only when
            // the peptide starts its protein.
            if (position == ModificationPosition.anyNterm || position == ModificationPosition.proteinNterm && isNterm)
            {
                var newFMods = new List<ModifiedPeptide>();
                foreach (var fmp in fmods)
                {
                    if (fmp.modifications.NTermModification == Unmodified && FitsTerm(mod, seq[0]))
                    {
                        var newMod = fmp.Copy();
                        newMod.mass += mod.DeltaMass;
                        // The variable terminal modification takes the place of the fixed one, so
                        // the fixed delta is removed.
                        if (fixedNtermMod != null) newMod.mass -= fixedNtermMod.DeltaMass;
                        newMod.modifications.NTermModification = mod.Index;
                        newFMods.Add(newMod);
                    }
                }

                // Additions wait until enumeration ends because changing a List during foreach
                // throws.
                foreach (var fmp in newFMods) fmods.Add(fmp);
            }
            if (position == ModificationPosition.anyCterm || position == ModificationPosition.proteinCterm && isCterm)
            {
                var newFMods = new List<ModifiedPeptide>();
                foreach (var fmp in fmods)
                {
                    if (fmp.modifications.CTermModification == Unmodified && FitsTerm(mod, seq[seq.Length - 1]))
                    {
                        var newMod = fmp.Copy();
                        newMod.mass += mod.DeltaMass;
                        if (fixedCtermMod != null) newMod.mass -= fixedCtermMod.DeltaMass;
                        newMod.modifications.CTermModification = mod.Index;
                        newFMods.Add(newMod);
                    }
                }
                foreach (var fmp in newFMods) fmods.Add(fmp);
            }
            return fmods.ToArray();
        }

        private static bool FitsTerm(Modification modification, char c)
        {
            foreach (var ms in modification.Sites)
            {
                // A site of '-' accepts any terminal residue; otherwise the residue must match one
                // of the sites.
                if (ms.Aa == '-' || ms.Aa == c) return true;
            }
            return false;
        }
    }
}
