/*
 * Dispatches to a convert or a test verb and returns the process exit code: 0 on success, 1 on
 * argument errors or a failed test. Convert rewrites an mqpar file through Converter. Test tries
 * to deserialize the file into MaxQuantParams and reports the result on the console or as TeamCity
 * service messages.
 */
namespace MqparConverter
{
    using System;
    using System.IO;
    using System.Xml.Serialization;
    using CommandLine;
    using JetBrains.TeamCity.ServiceMessages.Write.Special;
    using MaxQuantPLibS.Basic;

    internal class Program
    {
        private static int Main(string[] args)
        {
            // Argument parse errors map to exit code 1; the default parser prints help text
            // itself.
            return Parser.Default.ParseArguments<ConvertOptions, TestOptions>(args)
                .MapResult(
                    (ConvertOptions opts) => RunConvert(opts),
                    (TestOptions opts) => RunTest(opts),
                    errs => 1);
        }

        private static int RunTest(TestOptions opts)
        {
            // test deserialization
            bool success = TryDeserializeMqpar(opts.Path, out string message);

            // report result
            if (opts.Teamcity)
            {
                // send teamcity test messages
                ITeamCityWriter service = new TeamCityServiceMessages().CreateWriter();
                ITeamCityTestsWriter testSuite = service.OpenTestSuite("serialize mqpar");
                // Disposing the test writer closes the test, so returning inside the using still
                // completes its messages.
                using (ITeamCityTestWriter test = testSuite.OpenTest(opts.Path))
                {
                    if (!success)
                    {
                        test.WriteFailed(string.Format("Failed to deserialize {0}", opts.Path), message);
                        return 1;
                    }
                    
                    return 0;
                }
            }

            if (!success)
            {
                Console.WriteLine(message);
                return 1;
            }

            return 0;
        }

        private static bool TryDeserializeMqpar(string path, out string errorMessage)
        {
            // The file is opened outside the try below, so a missing file throws instead of
            // returning false.
            using (StreamReader reader = File.OpenText(path))
            {
                return TryDeserializeMqpar(reader, out errorMessage);
            }
        }

        private static bool TryDeserializeMqpar(StreamReader reader, out string errorMessage)
        {
            try
            {
                errorMessage = string.Empty;
                var serializer = new XmlSerializer(typeof(MaxQuantParams));
                MaxQuantParams mqpar = (MaxQuantParams) serializer.Deserialize(reader);
                return true;
            }
            catch (Exception e)
            {
                // Only the outer exception's message is kept, not any inner exception.
                errorMessage = e.Message;
                return false;
            }
        }

        private static int RunConvert(ConvertOptions opts)
        {
            // When input and output match, the input is moved to "<input>.bak" so reading and
            // writing use different files; File.Move throws if that backup already exists.
            if (opts.Input.Equals(opts.Output))
            {
                string backup = string.Format("{0}.bak", opts.Input);
                File.Move(opts.Input, backup);
                opts.Input = backup;
            }

            using (StreamReader reader = File.OpenText(opts.Input))
            using (StreamWriter writer = File.CreateText(opts.Output))
            {
                Converter.Convert(reader, writer);
            }

            return 0;
        }
    }
}
