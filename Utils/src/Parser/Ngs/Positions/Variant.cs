using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils.Parser.Ngs.Positions.VCF;

namespace Utils.Parser.Ngs.Positions
{
    /// <summary>
    /// One row of the tab-separated variant report. RefCounts and AltCounts hold one entry per
    /// sample, in the same order as the file names given to ToHeader.
    /// </summary>
    public class Variant // 변이가 있는 위치
    {
        public StringBuilder Id { get; set; } // 변이에 대한 아이디
        public string Chr { get; } // 염색체 == 기준 유전체에 대한 아이디
        public int Pos { get; } // 변이가 생긴 위치
        public string Ref { get; } // 원래 염기서열
        public string Alt { get; } // 변이가 생긴 염기서열
        public VariantType VarType { get; } // 변이 타입 [SNP, InDel, DEL, INS, SNV, None]
        public List<Variant5> Variants { get; }
        public ushort[] RefCounts { get; } // 각 샘플별 원래 염기 개수
        public ushort[] AltCounts { get; } // 각 샘플별 변이 염기 개수

        public Variant(StringBuilder id, string chr, int pos, string refSeq, string altSeq, VariantType varType, List<Variant5> variants, ushort[] refCounts = null, ushort[] altCounts = null)
        {
            Id = id;
            Chr = chr;
            Pos = pos;
            Ref = refSeq;
            Alt = altSeq;
            VarType = varType;
            Variants = variants;
            RefCounts = refCounts;
            AltCounts = altCounts;
        }

        /// <summary>
        /// Columns run as seven fixed fields, then all .ref columns, then all .alt columns, not
        /// interleaved per sample.
        /// </summary>
        public static string ToHeader(string[] fileNames) // VCF File마다 하나의 sample
        {
            var refHeaders = new string[fileNames.Length];
            var altHeaders = new string[fileNames.Length];
            for (var i = 0; i < fileNames.Length; i++)
            {
                refHeaders[i] = fileNames[i] + ".ref";
                altHeaders[i] = fileNames[i] + ".alt";
            }
            return $"Id\tChr\tPos\tRef\tAlt\tVariant Type\tTranscripts\t{string.Join("\t", refHeaders)}\t{string.Join("\t", altHeaders)}";
        }

        /// <summary>
        /// Throws if Variants, RefCounts or AltCounts is null, even though the constructor allows
        /// the count arrays to default to null.
        /// </summary>
        public string ToString() => $"{Id}\t{Chr}\t{Pos}\t{Ref}\t{Alt}\t{VarType}\t{string.Join(";", Variants.Select(v => v.ToString()).ToList())}\t{string.Join("\t", RefCounts.Select(v => v.ToString()).ToList())}\t{string.Join("\t", AltCounts.Select(v => v.ToString()).ToList())}";
    }

    public class Variant0// == 유전자 대한 변이에 대한 정보 : FILTER = "transcript_ablation"
    {
        public string GeneId { get; } // 유전자 A0001; A0002; ...
        public string TranscriptId { get; } // 유전자 A0001 : T0001, T0002; ...
        public Variant6 Variant { get; }// 유전자 값이 없는 경우 { 변이에 대한 정보 } : _sample = dnp_T-A-rs1975208-10
        // 유전자 값이 있는 경우 { 변이에 대한 다른 정보 중 하나 } : _sample = G-A-1613538
        public string ToString() => Variant == null ? $"{GeneId}:{TranscriptId}" : $"{GeneId}:{TranscriptId}:{Variant.ToString()}";
        public Variant0(string geneId, string transcriptId, Variant6 variant = null)
        {
            GeneId = geneId;
            TranscriptId = transcriptId;
            Variant = variant;
        }
    }

    public class Variant1 // 유전자에서 변이가 생긴 위치와 그것에 대한 정보
    {
        public VariantClass VarClass { get; } // 변이가 생길 위치 ['synonymous_variant', 'missense_variant', 'sequence_feature', 'intron_variant', ...]
        public Variant2 Variant { get; } // 그 생긴 위치에서의 변이에 대한 정보 { 위치(index), 원래 염기서열, 변이가 된 염기서열 }

        public string ToString() => Variant == null ? $"{VarClass}" : $"{VarClass}:{Variant.ToString()}";
        public Variant1(VariantClass varClass, Variant2 variant = null)
        {
            VarClass = varClass;
            Variant = variant;
        }
    }

    public class Variant2
    {
        public int Pos { get; } // 변이가 생긴 위치
        public string Ref { get; } // 원래 염기서열
        public string Alt { get; } // 변이가 된 염기서열

        /// <summary>
        /// Pos is written one-based, so Pos 0 with C to T prints as C1T.
        /// </summary>
        public string ToString() => $"{Ref}{Pos + 1}{Alt}";
        public Variant2(int pos, string refSeq, string altSeq)
        {
            Pos = pos;
            Ref = refSeq;
            Alt = altSeq;
        }
    }

    public class Variant3 // 유전체에서 변이에 대한 키와 그것에 대한 정보
    {
        public StringBuilder Id { get; } // ID 정보
        public Variant2 Variant { get; } // 변이에 대한 정보

        public string ToString() => $"{Id}:{Variant?.ToString()}";
        public Variant3(StringBuilder id, Variant2 variant)
        {
            Id = id;
            Variant = variant;
        }
    }

    public class Variant4 // 변이에 대한 매우 긴 정보。FILTER 정보
    {
        public StringBuilder Id { get; } // ID 정보
        public VariantType VarType { get; } // [SNP, DEL, INS, None]
        public Variant1 Variant { get; } // 변이가 생긴 위치에 대한 정보

        public string ToString() => $"{Id}:{VarType}:{Variant.ToString()}";
        public Variant4(StringBuilder id, VariantType varType, Variant1 variant)
        {
            Id = id;
            VarType = varType;
            Variant = variant;
        }
    }

    public class Variant5 // 각 변이의 유형과 변이에 대한 정보
    {
        public VariantClass VarClass { get; } // 변이의 타입 ['aberrant_processed_transcript_variant', 'splice_region_variant', 'synonymous_variant', ...]
        public Variant0 Variant { get; } // 유전체의 변이에 대한 정보 { Gene... }

        public string ToString() => Variant == null ? $"{VarClass}" : $"{VarClass}:{Variant.ToString()}";
        public Variant5(VariantClass varClass, Variant0 variant = null)
        {
            VarClass = varClass;
            Variant = variant;
        }
    }

    public class Variant6 // 단백질에 대한 정보 == GENE_SYMBOL값에 따른 옵션 변이에 대한 정보
    {
        public string ProteinId { get; } // p.Met의 Met에 대한 정보
        public Variant2 Variant { get; } // 변이에 대한 정보

        public string ToString() => Variant == null ? $"{ProteinId}" : $"{ProteinId}:{Variant.ToString()}";
        public Variant6(string proteinId, Variant2 variant=null)
        {
            ProteinId = proteinId;
            Variant = variant;
        }
    }
}
