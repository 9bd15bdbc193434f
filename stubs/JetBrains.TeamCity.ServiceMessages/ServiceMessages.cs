// Stand-in for the JetBrains.TeamCity.ServiceMessages package (not served by the registry).
// Only the members that MqparConverter calls: a writer that opens a test suite and its tests
// and prints TeamCity service-message lines (##teamcity[...]) to standard output.
namespace JetBrains.TeamCity.ServiceMessages.Write.Special
{
    using System;
    using System.IO;
    using System.Text;

    public interface ITeamCityWriter : IDisposable
    {
        ITeamCityTestsWriter OpenTestSuite(string suiteName);
    }

    public interface ITeamCityTestsWriter : IDisposable
    {
        ITeamCityTestWriter OpenTest(string testName);
    }

    public interface ITeamCityTestWriter : IDisposable
    {
        void WriteFailed(string errorMessage, string errorDetails);
    }

    public class TeamCityServiceMessages
    {
        public ITeamCityWriter CreateWriter()
        {
            return CreateWriter(Console.Out);
        }

        public ITeamCityWriter CreateWriter(TextWriter output)
        {
            return new MessageWriter(output);
        }

        /// <summary>
        /// Escapes only the six characters handled below. The TeamCity message format also escapes
        /// the next-line, line-separator and paragraph-separator characters (as |x, |l and |p), and
        /// these pass through unchanged here.
        /// </summary>
        internal static string Escape(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                switch (c)
                {
                    case '|': sb.Append("||"); break;
                    case '\'': sb.Append("|'"); break;
                    case '\n': sb.Append("|n"); break;
                    case '\r': sb.Append("|r"); break;
                    case '[': sb.Append("|["); break;
                    case ']': sb.Append("|]"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        internal static void Write(TextWriter output, string name, params string[] attributes)
        {
            StringBuilder sb = new StringBuilder("##teamcity[").Append(name);
            for (int i = 0; i + 1 < attributes.Length; i += 2)
            {
                sb.Append(' ').Append(attributes[i]).Append("='").Append(Escape(attributes[i + 1])).Append('\'');
            }
            output.WriteLine(sb.Append(']').ToString());
            output.Flush();
        }

        private sealed class MessageWriter : ITeamCityWriter
        {
            private readonly TextWriter output;

            internal MessageWriter(TextWriter output)
            {
                this.output = output;
            }

            public ITeamCityTestsWriter OpenTestSuite(string suiteName)
            {
                Write(output, "testSuiteStarted", "name", suiteName);
                return new SuiteWriter(output, suiteName);
            }

            public void Dispose()
            {
                output.Flush();
            }
        }

        private sealed class SuiteWriter : ITeamCityTestsWriter
        {
            private readonly TextWriter output;
            private readonly string name;

            internal SuiteWriter(TextWriter output, string name)
            {
                this.output = output;
                this.name = name;
            }

            public ITeamCityTestWriter OpenTest(string testName)
            {
                Write(output, "testStarted", "name", testName, "captureStandardOutput", "false");
                return new TestWriter(output, testName);
            }

            public void Dispose()
            {
                Write(output, "testSuiteFinished", "name", name);
            }
        }

        private sealed class TestWriter : ITeamCityTestWriter
        {
            private readonly TextWriter output;
            private readonly string name;

            internal TestWriter(TextWriter output, string name)
            {
                this.output = output;
                this.name = name;
            }

            public void WriteFailed(string errorMessage, string errorDetails)
            {
                Write(output, "testFailed", "name", name, "message", errorMessage, "details", errorDetails);
            }

            public void Dispose()
            {
                Write(output, "testFinished", "name", name);
            }
        }
    }
}
