using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using BaseLibS.Util;

namespace MsLib.Data.Peptide
{
    public partial class PeptideSet
    {
        /// <summary>
        /// Mono-links of one linker end on p1: specs are the residues that end binds, and the
        /// protein termini count as binding sites where that end reacts with them.
        /// </summary>
        public void AddCrosslinkSingle(DatabasePeptide p1, CrossLinker linker, int crosslinkMaxMonoUnsaturated,
            int crosslinkMaxMonoSaturated, HashSet<char> specs, bool proteinNterm, bool proteinCterm)
        {
            if (peptides.Count >= maxTmpEntries)
                DumpTempFile();
            var nBinds = GetNumBinds(specs, p1, proteinNterm, proteinCterm);
            if (nBinds == 0)
                return;
            var maxSaturated = Math.Min(nBinds / 2, crosslinkMaxMonoSaturated);
            for (var i = 0; i <= maxSaturated; i++)
            {
                var maxUnsaturated = Math.Min(nBinds - 2 * i, crosslinkMaxMonoUnsaturated);
                for (var j = 0; j <= maxUnsaturated; j++)
                {
                    if (i == 0 && j == 0)
                        continue;
                    var linkMass = linker.SaturatedMass * i + linker.UnsaturatedMass * j;
                    var pair = new DatabasePeptidePair(p1)
                    {
                        SaturatedLinkCount = (ushort)i,
                        UnsaturatedLinkCount = (ushort)j,
                        LinkMass = linkMass
                    };
                    var key = new PeptideSetKey(p1.MonoisotopicMass + linkMass, p1.Sequence, null, pair.SaturatedLinkCount,
                        pair.UnsaturatedLinkCount);
                    peptides[key] = pair;
                }
            }
        }

        /// <summary>
        /// Links between p1, bound by the linker end of specificity1 (with that end's protein
        /// terminus reactivity), and p2, bound by the end of specificity2. Binding sites of each
        /// peptide are counted with its own end's residues.
        /// </summary>
        public void AddCrosslinkPair(DatabasePeptide p1, DatabasePeptide p2, CrossLinker linker, int crosslinkMaxDiUnsaturated,
            int crosslinkMaxDiSaturated, HashSet<char> specificity1, HashSet<char> specificity2)
        {
            if (peptides.Count >= maxTmpEntries)
                DumpTempFile();
            bool same = specificity1.SetEquals(new HashSet<char>(linker.Specificity1));
            var nBinds1 = GetNumBinds(specificity1, p1, same ? linker.DoesCrosslinkProteinNterm1 : linker.DoesCrosslinkProteinNterm2,
                same ? linker.DoesCrosslinkProteinCterm1 : linker.DoesCrosslinkProteinCterm2);
            var nBinds2 = GetNumBinds(specificity2, p2, same ? linker.DoesCrosslinkProteinNterm2 : linker.DoesCrosslinkProteinNterm1,
                same ? linker.DoesCrosslinkProteinCterm2 : linker.DoesCrosslinkProteinCterm1);
            if (Math.Min(Math.Min(nBinds1, nBinds2), crosslinkMaxDiSaturated) == 0)
                return;
            var totalBinds = nBinds1 + nBinds2;
            var maxSaturated = Math.Min(totalBinds / 2, crosslinkMaxDiSaturated);
            for (var i = 1; i <= maxSaturated; i++)
            {
                var maxUnsaturated = Math.Min(totalBinds - 2 * i, crosslinkMaxDiUnsaturated);
                for (var j = 0; j <= maxUnsaturated; j++)
                {
                    var linkMass = linker.SaturatedMass * i + linker.UnsaturatedMass * j;
                    var pair = new DatabasePeptidePair(p1, p2)
                    {
                        SaturatedLinkCount = (ushort)i,
                        UnsaturatedLinkCount = (ushort)j,
                        LinkMass = linkMass
                    };
                    var key = new PeptideSetKey(p1.MonoisotopicMass + p2.MonoisotopicMass + linkMass, p1.Sequence, p2.Sequence,
                        pair.SaturatedLinkCount, pair.UnsaturatedLinkCount);
                    peptides[key] = pair;
                }
            }
        }

        /// <summary>
        /// Finish with the merging of temporary files run as separate processes when the calculation
        /// type says so.
        /// </summary>
        public void Finish(int nCores, string infoFolder, CalculationType calculationType, bool dotNetCore)
        {
            Finish(nCores, infoFolder, calculationType == CalculationType.ExternalProcess);
        }
    }
}
