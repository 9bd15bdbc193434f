/*
 * Accumulates pileup data for reference positions. A Position collects read bases and one quality
 * character per event, and renders them as a tab-separated pileup line. Positions maps coordinates
 * to Position objects and writes them as a count followed by key and position pairs.
 */
using System.IO;
using System.Text;

namespace Utils.Parser.Ngs.Positions.Mpileup {
	public class Mpileup {
		public Positions[] ChrPositions {get; }
		public Mpileup(){}
	}
	public class Positions {
		public System.Collections.Generic.Dictionary<uint, Position> PositionsD { get; }
		public Positions(BinaryReader br) {
			PositionsD = new System.Collections.Generic.Dictionary<uint, Position>();
			int c = br.ReadInt32();
			while (c > 0) {
				c--;

			}
		}

		public void Write(BinaryWriter bw) {
			bw.Write(PositionsD.Count);
			foreach (var kvp in PositionsD) {
				bw.Write(kvp.Key);
				kvp.Value.Write(bw);
			}
		}
	}
	public abstract class Position {
		internal readonly StringBuilder SequenceBases;
		internal readonly StringBuilder QualityBases;
		public char RefBase { get; }
		/// <summary>
		/// Coverage counts quality characters, one per added base, insertion or deletion, rather
		/// than the length of SequenceBases.
		/// </summary>
		public int Coverage { get { return QualityBases.Length; } }

		public Position(char refBase = 'N') {
			this.RefBase = refBase;
			SequenceBases = new StringBuilder();
			QualityBases = new StringBuilder();
		}
		public Position(BinaryReader br) {
			RefBase = br.ReadChar();
			SequenceBases = new StringBuilder(br.ReadString());
			QualityBases = new StringBuilder(br.ReadString());
		}

		public void Write(BinaryWriter bw) {
			bw.Write(RefBase);
			bw.Write(SequenceBases.ToString());
			bw.Write(QualityBases.ToString());
		}
		public abstract void AddSingle(char c, char q);
		public abstract void AddIn(string s, char q);
		public abstract void AddDel(ushort l, char q);
		/// <summary>
		/// For example, chr1, 100, ref 'A' and bases 'AC' give chr1, 100, A, 2, AC and the
		/// qualities, separated by tabs.
		/// </summary>
		public string Write(string chr, uint pos) => $"{chr}\t{pos}\t{RefBase}\t{Coverage}\t{SequenceBases}\t{QualityBases}";
	}
	public class SimplePosition : Position {
		public override void AddSingle(char c, char q) {
			// Appends the quality, so each single base raises Coverage.
			QualityBases.Append(q);
			SequenceBases.Append(c);
		}
		public override void AddIn(string s,  char q) {
			QualityBases.Append(q);
			// Inserted bases are stored lowercase but still add only one quality character.
			SequenceBases.Append(s.ToLower());
		}
		public override void AddDel(ushort l, char q) {
			QualityBases.Append(q);
			// The deletion length is appended as decimal digits, so a length of 12 adds '12' and
			// still counts once toward Coverage.
			SequenceBases.Append(l);
		}
		public SimplePosition() : base('N'){}
	}
}
