/*
 * Reads a whole mzML file in the constructor, streaming through it with an XmlReader and handing
 * the subtree of each spectrum element to ReadSpectrum. ReadSpectrum collects the spectrum's
 * header fields and its decoded m/z and intensity arrays, then stores both in two maps under the
 * same scan number. All later access goes through the getters, which look spectra up by that
 * number and return empty objects for numbers that are not in the file. Decode turns each base64
 * binary array into doubles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using MsLib.Fragment;

namespace MsLib.Util
{
	/// <summary>
	/// Reads the spectra of an mzML file. Spectra are numbered by the scan number in their id
	/// ("scan=17"), or by their position (counting from 1) when the id has none.
	/// </summary>
	public class MzMl
	{
		/// <summary>
		/// Sorted by scan number so that the first and last keys give the smallest and largest scan
		/// numbers.
		/// </summary>
		private readonly SortedDictionary<int, MzMlScanHeader> headers = new SortedDictionary<int, MzMlScanHeader>();
		private readonly Dictionary<int, MzMlSpectrum> spectra = new Dictionary<int, MzMlSpectrum>();
		private static readonly Regex scanRegex = new Regex(@"scan=(\d+)");

		public MzMl(string path)
		{
			XmlReaderSettings settings = new XmlReaderSettings {IgnoreWhitespace = true, IgnoreComments = true};
			using (XmlReader reader = XmlReader.Create(path, settings))
			{
				while (reader.ReadToFollowing("spectrum"))
				{
					string id = reader.GetAttribute("id");
					string index = reader.GetAttribute("index");
					using (XmlReader sub = reader.ReadSubtree())
					{
						ReadSpectrum(sub, id, index);
					}
				}
			}
		}

		public int GetFirstSpectrumNumber() => headers.Count == 0 ? 0 : headers.Keys.First();
		public int GetLastSpectrumNumber() => headers.Count == 0 ? 0 : headers.Keys.Last();
		public int SpectrumCount => headers.Count;

		public MzMlScanHeader GetScanHeader(int scanNumber)
		{
			return headers.TryGetValue(scanNumber, out MzMlScanHeader h) ? h : new MzMlScanHeader();
		}

		public MzMlSpectrum GetSpectrumFromScanNum(int scanNumber)
		{
			return spectra.TryGetValue(scanNumber, out MzMlSpectrum s) ? s : new MzMlSpectrum(new double[0], new float[0]);
		}

		private void ReadSpectrum(XmlReader reader, string id, string index)
		{
			Match m = id == null ? Match.Empty : scanRegex.Match(id);
			// For example, id "scan=17" gives 17. An id without a scan number but with index "4"
			// gives 5. With neither, the number is the count of spectra read so far plus one.
			int scanNumber = m.Success ? int.Parse(m.Groups[1].Value) : (int.TryParse(index, out int ind) ? ind + 1 : headers.Count + 1);
			MzMlScanHeader header = new MzMlScanHeader();
			double[] masses = new double[0];
			float[] intensities = new float[0];
			bool inPrecursor = false;
			// Properties of the binary array being read.
			bool is64 = true, zlib = false, isMz = false, isIntensity = false;
			// The first Read places the subtree reader on the spectrum element itself, so the loop
			// below visits only its descendants.
			reader.Read();
			while (reader.Read())
			{
				// Leaving the precursor element clears the flag, so a CID term found after it no
				// longer sets the fragmentation type.
				if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "precursor")
				{
					inPrecursor = false;
					continue;
				}
				if (reader.NodeType != XmlNodeType.Element)
				{
					continue;
				}
				switch (reader.LocalName)
				{
					case "precursor":
						inPrecursor = true;
						break;
					// Each array starts again from the defaults (64-bit, uncompressed, neither m/z
					// nor intensity). Its cvParams must come before its binary element to change
					// them.
					case "binaryDataArray":
						is64 = true;
						zlib = false;
						isMz = false;
						isIntensity = false;
						break;
					case "binary":
						string text = reader.ReadElementContentAsString();
						if (isMz)
						{
							masses = Decode(text, is64, zlib);
						}
						else if (isIntensity)
						{
							intensities = Decode(text, is64, zlib).Select(x => (float)x).ToArray();
						}
						break;
					case "cvParam":
						string acc = reader.GetAttribute("accession");
						string value = reader.GetAttribute("value");
						switch (acc)
						{
							case "MS:1000511": // ms level
								header.MsLevel = int.Parse(value);
								// Level 1 keeps Sim if a SIM term was read earlier and otherwise
								// becomes FullScan; any other level gives Ms2.
								header.ScanType = header.MsLevel == 1 ? (header.ScanType == ScanType.Sim ? ScanType.Sim : ScanType.FullScan) : ScanType.Ms2;
								break;
							case "MS:1000582": // SIM spectrum
								header.ScanType = ScanType.Sim;
								break;
							case "MS:1000016": // scan start time
								double t = Parse(value);
								// Times in seconds are converted to minutes (90 s gives 1.5); any
								// other unit is taken as it stands.
								header.RetentionTime = reader.GetAttribute("unitName") == "second" ? t / 60 : t;
								break;
							case "MS:1000744": // selected ion m/z
								header.PrecursorMz = Parse(value);
								break;
							case "MS:1000041": // charge state
								header.PrecursorCharge = int.Parse(value);
								break;
							case "MS:1000133": // collision-induced dissociation
								// Whichever order the terms come in, the result is the same: ETD
								// then CID gives Etcid, and CID then ETD gives Etcid too (see the
								// ETD case). HCD and ETD together give Ethcd in either order.
								if (inPrecursor && header.FragmentationType == FragmentationTypeEnum.None)
								{
									header.FragmentationType = FragmentationTypeEnum.Cid;
								}
								else if (inPrecursor && header.FragmentationType == FragmentationTypeEnum.Etd)
								{
									header.FragmentationType = FragmentationTypeEnum.Etcid;
								}
								break;
							case "MS:1000422": // beam-type collision-induced dissociation
							case "MS:1002481": // higher energy beam-type collision-induced dissociation
								header.FragmentationType = header.FragmentationType == FragmentationTypeEnum.Etd
									? FragmentationTypeEnum.Ethcd : FragmentationTypeEnum.Hcd;
								break;
							case "MS:1000598": // electron transfer dissociation
								header.FragmentationType = header.FragmentationType == FragmentationTypeEnum.Hcd
									? FragmentationTypeEnum.Ethcd
									: header.FragmentationType == FragmentationTypeEnum.Cid ? FragmentationTypeEnum.Etcid : FragmentationTypeEnum.Etd;
								break;
							case "MS:1000599": // pulsed q dissociation
								header.FragmentationType = FragmentationTypeEnum.Pqd;
								break;
							case "MS:1003246": // ultraviolet photodissociation
							case "MS:1000435": // photodissociation
								header.FragmentationType = FragmentationTypeEnum.Uvpd;
								break;
							case "MS:1000521": // 32-bit float
								is64 = false;
								break;
							case "MS:1000523": // 64-bit float
								is64 = true;
								break;
							case "MS:1000574": // zlib compression
								zlib = true;
								break;
							case "MS:1000576": // no compression
								zlib = false;
								break;
							case "MS:1000514": // m/z array
								isMz = true;
								break;
							case "MS:1000515": // intensity array
								isIntensity = true;
								break;
						}
						break;
				}
			}
			// An MS2 spectrum whose file names no dissociation method counts as CID.
			if (header.ScanType == ScanType.Ms2 && header.FragmentationType == FragmentationTypeEnum.None)
			{
				header.FragmentationType = FragmentationTypeEnum.Cid;
			}
			// A spectrum whose number is already present replaces the earlier header and peaks.
			headers[scanNumber] = header;
			spectra[scanNumber] = new MzMlSpectrum(masses, intensities);
		}

		/// <summary>
		/// The invariant culture makes "." the decimal separator whatever the machine's locale.
		/// </summary>
		private static double Parse(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

		/// <summary>
		/// Decodes a base64 binary array of little-endian 32- or 64-bit floats, optionally zlib
		/// compressed.
		/// </summary>
		private static double[] Decode(string base64, bool is64, bool zlib)
		{
			byte[] bytes = Convert.FromBase64String(base64.Trim());
			// Skips the two-byte zlib header so that DeflateStream reads the raw deflate data
			// behind it.
			if (zlib && bytes.Length > 2)
			{
				using (MemoryStream input = new MemoryStream(bytes, 2, bytes.Length - 2))
				using (DeflateStream deflate = new DeflateStream(input, CompressionMode.Decompress))
				using (MemoryStream output = new MemoryStream())
				{
					deflate.CopyTo(output);
					bytes = output.ToArray();
				}
			}
			int size = is64 ? 8 : 4;
			// Integer division drops trailing bytes that do not fill a whole value; for example,
			// 20 bytes of 64-bit data give 2 values.
			double[] result = new double[bytes.Length / size];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = is64 ? BitConverter.ToDouble(bytes, i * size) : BitConverter.ToSingle(bytes, i * size);
			}
			return result;
		}
	}
}
