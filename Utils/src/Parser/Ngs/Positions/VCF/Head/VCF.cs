/*
 * Builds typed records for VCF header meta-lines from a dictionary of the key/value fields of one
 * line. Each constructor copies the keys it knows. When a required key is absent, it throws an
 * Exception naming the class and that key. Number, Type and the ALT ID's first level are checked
 * against regexes from RegexSet. Optional keys that are absent leave their properties null.
 */
using System;
using System.Collections.Generic;
using static Utils.Parser.RegexSet;

namespace Utils.Parser.Ngs.Positions.VCF.Head {
	public class Info {
		public string ID { get; private set; }
		public string Number { get; private set; }
		public string Type { get; private set; }
		public string Description { get; private set; }
		public string Source { get; private set; }
		public string Version { get; private set; }
		/// <summary>
		/// ID, Number, Type and Description are required and checked in that order, so when several
		/// are missing the exception names the earliest. Source and Version are optional.
		/// </summary>
		public Info(Dictionary<string, string> infoDic) {
			if (infoDic.TryGetValue("ID", out var temp)) {
				ID = temp;
			} else {
				throw new Exception("VCFHead.Info: there are no a 'ID'");
			}
			if (infoDic.TryGetValue("Number", out temp)) {
				// Number is kept as the original string once NumberInfoVcfRegex matches it, so any
				// symbolic value the pattern allows passes through unconverted.
				if (!NumberInfoVcfRegex.IsMatch(temp)) { throw new Exception("VCFHead.Info: inappropriate format of 'Number'"); }
				Number = temp;
			} else {
				throw new Exception("VCFHead.Info: there are no a 'Number'");
			}
			if (infoDic.TryGetValue("Type", out temp)) {
				if (!TypeInfoVcfRegex.IsMatch(temp)) { throw new Exception("VCFHead.Info: inappropriate format of 'Type'"); }
				Type = temp;
			} else {
				throw new Exception("VCFHead.Info: there are no a 'Type'");
			}
			if (infoDic.TryGetValue("Description", out temp)) {
				Description = temp;
			} else {
				throw new Exception("VCFHead.Info: there are no a 'Description'");
			}
			Source = infoDic.TryGetValue("Source", out temp) ? temp : null;
			Version = infoDic.TryGetValue("Version", out temp) ? temp : null;
		}
	}
	public class Filter {
		public string ID { get; private set; }
		public string Description { get; private set; }
		/// <summary>
		/// A filter needs only ID and Description; any other key in the dictionary is ignored.
		/// </summary>
		public Filter(Dictionary<string, string> filterDic) {
			if (filterDic.TryGetValue("ID", out var temp)) {
				ID = temp;
			} else {
				throw new Exception("VCFHead.Filter: there are no a 'ID'");
			}
			if (filterDic.TryGetValue("Description", out temp)) {
				Description = temp;
			} else {
				throw new Exception("VCFHead.Filter: there are no a 'Description'");
			}
		}
	}
	public class Format {
		public string ID { get; private set; }
		public string Number { get; private set; }
		public string Type { get; private set; }
		public string Description { get; private set; }
		/// <summary>
		/// Applies the same required keys and regex checks as Info, without the optional Source and
		/// Version.
		/// </summary>
		public Format(Dictionary<string, string> formatDic) {
			if (formatDic.TryGetValue("ID", out var temp)) {
				ID = temp;
			} else {
				throw new Exception("VCFHead.Format: there are no a 'ID'");
			}
			if (formatDic.TryGetValue("Number", out temp)) {
				if (!NumberInfoVcfRegex.IsMatch(temp)) { throw new Exception("VCFHead.Format: inappropriate format of 'Number'"); }
				Number = temp;
			} else {
				throw new Exception("VCFHead.Format: there are no a 'Number'");
			}
			if (formatDic.TryGetValue("Type", out temp)) {
				if (!TypeInfoVcfRegex.IsMatch(temp)) { throw new Exception("VCFHead.Format: inappropriate format of 'Type'"); }
				Type = temp;
			} else {
				throw new Exception("VCFHead.Format: there are no a 'Type'");
			}
			if (formatDic.TryGetValue("Description", out temp)) {
				Description = temp;
			} else {
				throw new Exception("VCFHead.Format: there are no a 'Description'");
			}
		}
	}
	public class Alt {
		public string ID { get; private set; }
		public string Description { get; private set; }
		public Alt(Dictionary<string, string> altDic) {
			if (altDic.TryGetValue("ID", out var temp)) {
				// Only the part before the first ':' is checked, so 'DEL:ME:ALU' tests 'DEL',
				// while ID keeps the whole string.
				if (!AltIdVcfRegex.IsMatch(temp.Split(':')[0])) { throw new Exception("VCFHead.Alt: the first level type of ID is inappropriate"); }
				ID = temp;
			} else {
				throw new Exception("VCFHead.Alt: there are no a 'ID'");
			}
			if (altDic.TryGetValue("Description", out temp)) {
				Description = temp;
			} else {
				throw new Exception("VCFHead.Alt: field there are no a 'Description'");
			}
		}
	}
	public class Contig {
		public string ID { get; private set; }
		public string Length { get; private set; }
		public string URL { get; private set; }
		public string Assembly { get; private set; }
		public Contig(Dictionary<string, string> contigDic) {
			if (contigDic.TryGetValue("ID", out var temp)) {
				ID = temp;
			} else {
				throw new Exception("VCFHead.Contig: there are no a 'ID'");
			}

			// The optional keys are looked up as 'length' and 'assembly' in lowercase and 'URL' in
			// uppercase; an absent key leaves null.
			Length = contigDic.TryGetValue("length", out temp) ? temp : null;
			URL = contigDic.TryGetValue("URL", out temp) ? temp : null;
			Assembly = contigDic.TryGetValue("assembly", out temp) ? temp : null;
		}
	}
	public class Sample {
		public string ID { get; private set; }
		public List<string> Genomes { get; private set; }
		public List<string> Mixture { get; private set; }
		public List<string> Description { get; private set; }

		public Sample(Dictionary<string, string> sampleDic) {
			if (sampleDic.TryGetValue("ID", out var temp)) {
				ID = temp;
			} else {
				throw new Exception("VCFHead.Sample: there are no a 'ID'");
			}
			// Genomes, Mixture and Description are each required and split on ';'. For example,
			// 'a;b' gives two entries, and a value without ';' gives one.
			if (sampleDic.TryGetValue("Genomes", out temp)) {
				Genomes = new List<string>();
				foreach (var sou in temp.Split(';')) { Genomes.Add(sou); }
			} else {
				throw new Exception("VCFHead.Sample: there are no a 'Genomes'");
			}
			if (sampleDic.TryGetValue("Mixture", out temp)) {
				Mixture = new List<string>();
				foreach (var sou in temp.Split(';')) { Mixture.Add(sou); }
			} else {
				throw new Exception("VCFHead.Sample: there are no a 'Mixture'");
			}
			if (sampleDic.TryGetValue("Description", out temp)) {
				Description = new List<string>();
				foreach (var sou in temp.Split(';')) { Description.Add(sou); }
			} else {
				throw new Exception("VCFHead.Sample: there are no a 'Description'");
			}
		}
	}
	public class Pedigree {
		public Dictionary<string, string> Names { get; private set; }
		/// <summary>
		/// Keeps the given dictionary itself rather than a copy, so later changes to it show
		/// through Names.
		/// </summary>
		public Pedigree(Dictionary<string, string> pedigreeDic) {
			Names = pedigreeDic;
		}
	}
}
