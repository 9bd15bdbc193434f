/*
 * Round-trips MaxQuant parameter files through MaxQuantParams.Write and Read, and reads XML that
 * was edited by hand or written in the older layout. Each test writes a uniquely named file in the
 * temp folder and deletes it in finally, so a failed assertion leaves nothing behind. The culture
 * test also swaps the thread's current culture and restores it.
 */
using System;
using System.IO;
using BaseLibS.Mol;
using MaxQuantPLibS.Basic;
using MatchType = MaxQuantPLibS.Basic.MatchType;
using Xunit;

namespace Tests.MaxQuantPLibS
{
	public class ParameterFileTests
	{
		[Fact]
		public void WrittenParameterFileReadsBackTheSameSettings()
		{
			string file = Path.Combine(Path.GetTempPath(), "mqpar_" + Guid.NewGuid().ToString("N") + ".xml");
			try
			{
				MaxQuantParams mqpar = new MaxQuantParams();
				// The path holds a space and an ampersand, and the parse rule holds pipes and
				// backslashes, so comparing ToStringArray checks that these come back unchanged
				// after the XML write and read.
				FastaFileInfo fasta = new FastaFileInfo("/data/human & mouse.fasta") {identifierParseRule = ">.*\\|(.*)\\|", taxonomyId = "9606"};
				mqpar.fastaFiles = new[] {fasta};
				mqpar.FilePaths = new[] {"/data/run1.raw", "/data/run2.raw"};
				mqpar.Experiments = new[] {"A", "B"};
				// One numbered fraction next to short.MaxValue; after reading, HasFractions is
				// expected to be true for this mix.
				mqpar.Fractions = new short[] {1, short.MaxValue};
				mqpar.Ptms = new[] {false, true};
				mqpar.ParamGroupIndices = new[] {0, 0};
				mqpar.pvalThres = 0.0125;
				mqpar.includeContamiants = false;
				mqpar.numThreads = 3;
				GroupParams group = new GroupParams {maxCharge = 5, variableModifications = new[] {"Oxidation (M)", "Acetyl (Protein N-term)"}};
				group.SetMatchType(MatchType.MatchTo);
				mqpar.groups = new[] {group};
				// Read reports this version back as the four-part string 2.0.1.0.
				mqpar.Write(file, new Version(2, 0, 1, 0));

				MaxQuantParams read = MaxQuantParams.Read(file);
				Assert.Equal("2.0.1.0", read.maxQuantVersion);
				Assert.Single(read.fastaFiles);
				Assert.Equal(fasta.ToStringArray(), read.fastaFiles[0].ToStringArray());
				Assert.Equal(mqpar.FilePaths, read.FilePaths);
				Assert.Equal(mqpar.Experiments, read.Experiments);
				Assert.Equal(mqpar.Fractions, read.Fractions);
				Assert.Equal(mqpar.Ptms, read.Ptms);
				Assert.Equal(0.0125, read.pvalThres);
				Assert.False(read.includeContamiants);
				Assert.Equal(3, read.numThreads);
				Assert.True(read.HasFractions);
				Assert.Single(read.groups);
				Assert.Equal(5, read.groups[0].maxCharge);
				Assert.Equal(group.variableModifications, read.groups[0].variableModifications);
				// Match type goes through SetMatchType and GetMatchType, so this checks that the
				// stored form reads back as MatchTo.
				Assert.Equal(MatchType.MatchTo, read.groups[0].GetMatchType());
			}
			finally
			{
				File.Delete(file);
			}
		}

		// A file written by a newer version: an unknown setting with child elements at the top level
		// and an unknown group setting with text are skipped, and the known values around them are
		// read as stored. Read on a machine whose locale writes decimal commas.
		[Fact]
		public void NewerFileWithUnknownSettingsReadsOnDecimalCommaLocale()
		{
			string file = Path.Combine(Path.GetTempPath(), "mqpar_" + Guid.NewGuid().ToString("N") + ".xml");
			System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
			try
			{
				MaxQuantParams mqpar = new MaxQuantParams();
				mqpar.pvalThres = 0.0125;
				mqpar.numThreads = 3;
				mqpar.groups = new[] {new GroupParams {maxCharge = 5}};
				mqpar.Write(file, new Version(2, 0, 1, 0));
				string xml = File.ReadAllText(file);
				// Plain text replacement puts the unknown elements directly before the first
				// numThreads and maxCharge tags, so they sit right next to values that are then
				// checked.
				xml = xml.Replace("<numThreads>", "<newSettingList>\n      <string>a</string>\n   </newSettingList>\n   <numThreads>");
				xml = xml.Replace("<maxCharge>", "<newGroupSetting>fast</newGroupSetting>\n         <maxCharge>");
				File.WriteAllText(file, xml);

				// de-DE writes decimals with a comma; getting 0.0125 back exactly shows that the
				// reader does not parse with the current culture.
				System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
				MaxQuantParams read = MaxQuantParams.Read(file);
				Assert.Equal(0.0125, read.pvalThres);
				Assert.Equal(3, read.numThreads);
				Assert.Equal(5, read.groups[0].maxCharge);
			}
			finally
			{
				// Restoring the culture keeps later tests on this thread off de-DE.
				System.Globalization.CultureInfo.CurrentCulture = culture;
				File.Delete(file);
			}
		}

		[Fact]
		public void OldFormatListsFastaFilesAsPathsWithDefaultParseRules()
		{
			// Older layout: fastaFiles lists bare path strings, and an unknown element sits
			// between known settings.
			const string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<MaxQuantParams>\n" +
				"   <fastaFiles>\n      <string>/db/yeast.fasta</string>\n      <string>/db/contam.fasta</string>\n   </fastaFiles>\n" +
				"   <maxQuantVersion>1.5.3.30</maxQuantVersion>\n   <unknownSetting>7</unknownSetting>\n" +
				"   <numThreads>4</numThreads>\n" +
				"   <filePaths>\n      <string>/raw/a.raw</string>\n   </filePaths>\n" +
				"   <parameterGroups>\n      <parameterGroup>\n         <maxCharge>4</maxCharge>\n      </parameterGroup>\n   </parameterGroups>\n" +
				"</MaxQuantParams>\n";
			string file = Path.Combine(Path.GetTempPath(), "mqpar_" + Guid.NewGuid().ToString("N") + ".xml");
			try
			{
				File.WriteAllText(file, xml);
				MaxQuantParams read = MaxQuantParams.Read(file);
				Assert.Equal(new[] {"/db/yeast.fasta", "/db/contam.fasta"}, Array.ConvertAll(read.fastaFiles, f => f.fastaFilePath));
				// Entries read from bare paths get FastaFileInfo.defaultIdentifierParseRule.
				Assert.Equal(FastaFileInfo.defaultIdentifierParseRule, read.fastaFiles[0].identifierParseRule);
				Assert.Equal(4, read.numThreads);
				Assert.Equal(new[] {"/raw/a.raw"}, read.FilePaths);
				Assert.Single(read.groups);
				Assert.Equal(4, read.groups[0].maxCharge);
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
