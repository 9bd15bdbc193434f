/*
 * Builds a two-spectrum mzML text in code, with one MS1 scan and one MS2 scan. One test reads that
 * file back as scan headers and spectra, writes the MS2 spectrum as an apl block and parses the
 * block again to check that precursor, charge, fragmentation and peaks survive. The other test
 * runs the stand-alone search on the file and checks that it converted the input to an apl file
 * next to it and left a result file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using Xunit;

namespace Tests.MsLib
{
	public class MzMlToAplTests
	{
		/// <summary>
		/// Puts the raw bytes of the doubles in BitConverter's byte order, which the cvParams below
		/// declare as uncompressed 64-bit floats.
		/// </summary>
		private static string Base64(double[] values) => Convert.ToBase64String(values.SelectMany(BitConverter.GetBytes).ToArray());

		private static string Spectrum(int scan, int msLevel, string precursor, double[] mz, double[] intensity)
		{
			// The index counts from zero and the id carries the scan number, so scan 1 has index
			// 0.
			return $"<spectrum index=\"{scan - 1}\" id=\"controllerType=0 controllerNumber=1 scan={scan}\" defaultArrayLength=\"{mz.Length}\">" +
				$"<cvParam cvRef=\"MS\" accession=\"MS:1000511\" name=\"ms level\" value=\"{msLevel}\"/>" + precursor +
				"<binaryDataArrayList count=\"2\">" +
				"<binaryDataArray><cvParam accession=\"MS:1000523\" name=\"64-bit float\"/><cvParam accession=\"MS:1000576\" name=\"no compression\"/>" +
				$"<cvParam accession=\"MS:1000514\" name=\"m/z array\"/><binary>{Base64(mz)}</binary></binaryDataArray>" +
				"<binaryDataArray><cvParam accession=\"MS:1000523\" name=\"64-bit float\"/><cvParam accession=\"MS:1000576\" name=\"no compression\"/>" +
				$"<cvParam accession=\"MS:1000515\" name=\"intensity array\"/><binary>{Base64(intensity)}</binary></binaryDataArray>" +
				"</binaryDataArrayList></spectrum>";
		}

		private static string MzMlText()
		{
			// The precursor of the MS2 scan is m/z 445.12 at charge 2 with beam-type collisional
			// activation; the header test expects this activation to read as Hcd.
			const string precursor = "<precursorList count=\"1\"><precursor><selectedIonList count=\"1\"><selectedIon>" +
				"<cvParam accession=\"MS:1000744\" name=\"selected ion m/z\" value=\"445.12\"/>" +
				"<cvParam accession=\"MS:1000041\" name=\"charge state\" value=\"2\"/></selectedIon></selectedIonList>" +
				"<activation><cvParam accession=\"MS:1000422\" name=\"beam-type collision-induced dissociation\"/></activation>" +
				"</precursor></precursorList>";
			// Holds the MS1 scan with two precursor isotope peaks, then the MS2 scan with three
			// fragments.
			string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><mzML xmlns=\"http://psi.hupo.org/ms/mzml\"><run><spectrumList count=\"2\">" +
				Spectrum(1, 1, "", new[] {445.12, 446.12}, new[] {1000.0, 500.0}) +
				Spectrum(2, 2, precursor, new[] {175.119, 288.203, 401.287}, new[] {30.0, 20.0, 10.0}) +
				"</spectrumList></run></mzML>";
			return xml;
		}

		[Fact]
		public void Ms2SpectraOfMzMlBecomeAplPeakLists()
		{
			// A fresh GUID name keeps concurrent runs apart, and the finally block removes the
			// file even when an assertion fails.
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mzML");
			File.WriteAllText(file, MzMlText());
			try
			{
				MzMl mzml = new MzMl(file);
				Assert.Equal(ScanType.FullScan, mzml.GetScanHeader(1).ScanType);
				MzMlScanHeader header = mzml.GetScanHeader(2);
				Assert.Equal(ScanType.Ms2, header.ScanType);
				Assert.Equal(FragmentationTypeEnum.Hcd, header.FragmentationType);
				MzMlSpectrum spectrum = mzml.GetSpectrumFromScanNum(2);
				StringWriter apl = new StringWriter();
				// Writes the block to a string and reads it back from a memory stream, so a single
				// round trip tests both writer and parser.
				AplParser.WriteBlock(apl, header.PrecursorMz, header.FragmentationType, header.PrecursorCharge,
					"RawFile: x Index: 2 Precursor: 0", spectrum.Masses, spectrum.Intensities);
				List<AplEntry> entries = new List<AplEntry>();
				new AplParser(entries.Add).Parse(new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(apl.ToString()))));
				AplEntry entry = Assert.Single(entries);
				Assert.Equal(445.12, entry.Mz);
				Assert.Equal(2, entry.PrecursorCharge);
				Assert.Equal("HCD", entry.Fragmentation);
				Assert.Equal(new[] {175.119, 288.203, 401.287}, entry.Masses);
				// Intensities come back as floats, so 30.0 is compared as 30f.
				Assert.Equal(new[] {30f, 20f, 10f}, entry.Intensities);
			}
			finally
			{
				File.Delete(file);
			}
		}

		/// <summary>
		/// The stand-alone search converts an mzML input to an apl beside it, down to its last
		/// spectrum (here the only MS/MS one), and searches it.
		/// </summary>
		[Fact]
		public void StandaloneSearchConvertsTheLastSpectrumOfMzMl()
		{
			// Every output, such as the apl and res files beside the input, lands in this
			// directory and is deleted recursively with it.
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			try
			{
				List<string> files = new List<string> {Path.Combine(dir, "b.mzML")};
				File.WriteAllText(files[0], MzMlText());
				File.WriteAllText(Path.Combine(dir, "db.fasta"), ">P1\nMSAGLDEVIKVDEYLTNAQPSGWK\n");
				string par = Path.Combine(dir, "search.par");
				File.WriteAllText(par, "fasta file=" + Path.Combine(dir, "db.fasta") + "\nfasta file pg=\nenzymes=Trypsin/P\nenzyme mode=specific\n" +
					"fixed modifications=\nvariable modifications=\npeptide mass tolerance=4.5\npeptide mass tolerance unit=ppm\n" +
					"fragment mass tolerance=20\nfragment mass tolerance unit=ppm\nfragmentation type=HCD\nnumber of candidates=10\nmax peptide mass=4600\ndecoy mode=reverse\ninclude contaminants=false\n");
				// Start replaces files[0] with the path of the apl file it wrote, which is what
				// the next assertion checks.
				new SearchFileStandalone().Start(1, files, new[] {par}, null, false, 0, null, null, false);
				Assert.Equal(Path.Combine(dir, "b.mzML.apl"), files[0]);
				List<AplEntry> entries = new List<AplEntry>();
				new AplParser(entries.Add).Parse(files[0]);
				// Only the MS2 scan becomes an entry; the MS1 scan gives none.
				Assert.Equal(445.12, Assert.Single(entries).Mz);
				Assert.True(File.Exists(Path.Combine(dir, "b.mzML.res")));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
