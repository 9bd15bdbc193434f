/*
 * Holds the convert verb's two positional paths, each with a default when omitted.
 */
namespace MqparConverter
{
    using CommandLine;

    [Verb("convert", HelpText = "Convert mqpar file between versions.")]
    internal class ConvertOptions
    {
        [Value(0, MetaName = "input", Default = "mqpar.xml", HelpText = "Path to the original mqpar file.")]
        public string Input { get; set; }

        /// <summary>
        /// When equal to Input, the input is first renamed to a .bak file.
        /// </summary>
        [Value(1, MetaName = "output", Default = "mqpar_new.xml", HelpText = "Path to the converted mqpar file.")]
        public string Output { get; set; }
    }
}
