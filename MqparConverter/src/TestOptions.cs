/*
 * Holds the test verb's arguments: the mqpar path to deserialize and a flag that switches
 * reporting to TeamCity messages.
 */
namespace MqparConverter
{
    using CommandLine;

    [Verb("test", HelpText = "Try to parse the mqpar file.")]
    internal class TestOptions
    {
        [Value(0, MetaName = "mqpar", Default = "mqpar.xml", HelpText = "Path to the original mqpar file.")]
        public string Path { get; set; }

        [Option(Default = false, HelpText = "Report teamcity unit test control strings.")]
        public bool Teamcity { get; set; }
    }
}
