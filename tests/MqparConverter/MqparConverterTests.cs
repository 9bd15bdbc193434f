/*
 * Runs the MqparConverter program through its assembly entry point on parameter files in a
 * per-test temporary directory, checking exit codes and output. The convert command rewrites old
 * attribute-style files into element form and writes the program version; the test command loads a
 * file and returns 1 with a TeamCity failure message when it cannot.
 */
using System;
using System.IO;
using System.Xml.Linq;
using BaseLibS.Mol;
using BaseLibS.Param;
using MaxQuantPLibS.Basic;
using MsLib.Data.Protein;
using Xunit;

namespace Tests.MqparConverter {
	public class MqparConverterTests : IDisposable {
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own directory, removed
		/// recursively in Dispose.
		/// </summary>
		private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		public void Dispose() {
			Directory.Delete(dir, true);
		}

		private static int Run(params string[] args) {
			// Calls Main by reflection with the arguments as one string array and returns its exit
			// code.
			return (int) typeof(global::MqparConverter.Converter).Assembly.EntryPoint.Invoke(null, new object[] {args});
		}

		private string Write(string name, string text) {
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		[Fact]
		public void ConvertFlattensOldAttributesAndWritesTheProgramVersion() {
			string input = Write("mqpar.xml", "<MaxQuantParams numThreads=\"2\"><maxQuantVersion>1.5.3.30</maxQuantVersion>" +
				"<msmsParamsArray><msmsParams Name=\"FTMS\" MatchTolerance=\"20\" /></msmsParamsArray></MaxQuantParams>");
			// Input and output are the same path; the original is kept as mqpar.xml.bak.
			Assert.Equal(0, Run("convert", input, input));
			Assert.True(File.Exists(input + ".bak"));
			XElement root = XDocument.Load(input).Root;
			Assert.Equal("2", root.Element("numThreads").Value);
			Assert.Equal("FTMS", root.Element("msmsParamsArray").Element("msmsParams").Element("Name").Value);
			Assert.Equal("2.0.0.0", root.Element("maxQuantVersion").Value);
		}

		[Fact]
		public void FileSavedFromThePanelsPassesTestAndConvertKeepsItsValues() {
			// The window's panels with a FASTA file added as a new grid row holds it.
			WorkflowModel window = new WorkflowModel();
			Parameters global = window.GetGlobalParameters();
			// Only the path is given, so the row carries the default parse rule checked at the
			// end.
			global.GetParam<string[][]>("Fasta files").Value = new[] {new FastaFileInfo("/db/human.fasta").ToStringArray()};
			window.UpdateParameters(global, new[] {window.GetGroupParams(window.GetGroupParameters())});
			window.Params.quantMode = QuantMode.UniquePeptides;
			window.Params.includeContamiants = false;
			string file = Path.Combine(dir, "mqpar.xml");
			window.SaveParameters(file);
			Assert.Equal(0, Run("test", file));
			Assert.Equal(0, Run("convert", file, file));
			MaxQuantParams read = MaxQuantParams.Read(file);
			Assert.Equal(QuantMode.UniquePeptides, read.quantMode);
			Assert.False(read.includeContamiants);
			Assert.Equal(FastaFileInfo.defaultIdentifierParseRule, read.fastaFiles[0].identifierParseRule);
		}

		[Fact]
		public void TestLoadsAGoodFileAndReportsABrokenOne() {
			Assert.Equal(0, Run("test", Write("good.xml", "<MaxQuantParams><maxQuantVersion>2.0.0.0</maxQuantVersion><numThreads>4</numThreads></MaxQuantParams>")));
			// An unclosed root and a non-numeric numThreads.
			string broken = Write("broken.xml", "<MaxQuantParams><numThreads>four</numThreads>");
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			// Console output is redirected to capture the TeamCity message and is restored in
			// finally even if the assertion fails.
			Console.SetOut(output);
			try {
				Assert.Equal(1, Run("test", broken, "--teamcity"));
			} finally {
				Console.SetOut(console);
			}
			Assert.Contains("##teamcity[testFailed name='" + broken + "' message='Failed to deserialize " + broken + "'", output.ToString());
		}
	}
}
