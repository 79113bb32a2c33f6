using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SettingCommand.Tests
{
    public class FrameTests
    {
        // Exit codes: AppLayerResult as is, CallbackResult as 100 + its value.
        private const int InvalidOptionParsed = 1;
        /// <summary>
        /// CallbackResult values below come out as 100 plus the value, e.g. 103 and 105.
        /// </summary>
        private const int EulaNotAgreed = 2;
        private const int FailedLoadCollectionFile = 3;
        private const int MergeSchemaSchemaParseError = 4;
        private const int NotFoundSpecifiedDevice = 103;
        private const int InvalidArgument = 105;

        [Fact]
        public void EulaGateRefusesUntilAgreedAndAsksUntilYOrN()
        {
            // Without agreement every command except help, version and license ends with
            // EulaNotAgreed.
            using var sandbox = new Sandbox(agreeEula: false);
            var refused = sandbox.Run("listfilter", "--ip", "127.0.0.11");
            Assert.Equal(EulaNotAgreed, refused.ExitCode);
            Assert.Contains("Please enter the value 'yes' in the -Agree option to deploy.", refused.Output);

            // "x" is not an answer and the prompt repeats; "N" declines, giving two prompts.
            var declined = sandbox.RunWithInput("x\nN\n", "eula");
            Assert.Contains(">> Mapply -license ^> license.txt", declined.Output);
            Assert.Equal(2, Regex.Matches(declined.Output, Regex.Escape("[yes(y)/no(n)] ")).Count);
            Assert.Equal(EulaNotAgreed, sandbox.Run("listfilter", "--ip", "127.0.0.11").ExitCode);

            sandbox.RunWithInput("y\n", "eula");
            Assert.Equal(0, sandbox.Run("listfilter", "--ip", "127.0.0.11").ExitCode);
        }

        [Fact]
        public void HelpVersionAndLicenseEndWithZeroAndUnknownInputIsRefused()
        {
            // These verbs succeed even though the EULA is not agreed.
            using var sandbox = new Sandbox(agreeEula: false);
            Assert.Equal(0, sandbox.Run("--help").ExitCode);
            Assert.Equal(0, sandbox.Run("--version").ExitCode);
            Assert.Contains("--packfiles", sandbox.Run("help", "pack").Output);
            var license = sandbox.Run("license");
            Assert.Equal(0, license.ExitCode);
            Assert.Contains("Newtonsoft.Json", license.Output);
            Assert.Equal(InvalidOptionParsed, sandbox.Run("nosuchverb").ExitCode);
            Assert.Equal(InvalidOptionParsed, sandbox.Run("pack", "--nosuchoption").ExitCode);
        }

        [Fact]
        public void ACommandListedAsInvalidInTheConfigIsRefused()
        {
            using var sandbox = new Sandbox();
            // Comma-separated list of verbs to refuse.
            sandbox.SetConfig("InvalidCommand", "unpack,pack");
            var refused = sandbox.Run("pack", "--packfiles", "a.json", "--output", "b.dpk");
            Assert.Equal(InvalidOptionParsed, refused.ExitCode);
            Assert.Contains("Specifying an invalid command.", refused.Output);
        }

        [Fact]
        public void LogFileHoldsTheCommandLineWithSecretsMaskedAndTimedMessages()
        {
            using var sandbox = new Sandbox();
            var log = sandbox.Path("logs/run.log");
            // missing.json makes the run fail, yet the log is still written with the password
            // replaced by ****.
            sandbox.Run("pack", "--packfiles", "missing.json", "--output", "p.dpk", "--password", "Secret123", "--log", log);
            var text = File.ReadAllText(log);
            Assert.DoesNotContain("Secret123", text);
            Assert.Contains("--password ****", text);
            // Each message carries a bracketed prefix, such as a time.
            Assert.Matches(@"\[[^\]]+\] Make sure the file you want exists: ", text);
        }

        [Fact]
        public void NetworkSettingFileSectionsReachTheCommandsAndCommunityOptionsOverrideThem()
        {
            using var sandbox = new Sandbox();
            var missing = sandbox.Run("listfilter", "--ip", "127.0.0.11", "--networksettingpath", sandbox.Path("none.xml"));
            // A missing settings file is an argument error, while a malformed one fails to load.
            Assert.Equal(InvalidArgument, missing.ExitCode);
            var broken = sandbox.Write("broken.xml", "<NetworkSetting><Snmp>");
            Assert.Equal(FailedLoadCollectionFile, sandbox.Run("listfilter", "--ip", "127.0.0.11", "--networksettingpath", broken).ExitCode);

            var settings = sandbox.Write("n.xml", "<NetworkSetting><Snmp><Snmpv1ReadCommunityName>private</Snmpv1ReadCommunityName></Snmp></NetworkSetting>");
            // The file's community name does not reach the simulated printer; --getcommunity
            // overrides it.
            Assert.Equal(NotFoundSpecifiedDevice, sandbox.Run("listfilter", "--ip", "127.0.0.11", "--networksettingpath", settings).ExitCode);
            Assert.Equal(0, sandbox.Run("listfilter", "--ip", "127.0.0.11", "--networksettingpath", settings, "--getcommunity", "public").ExitCode);
        }

        [Fact]
        public void MergeSchemaMergesTheSubSchemasWhoseMinimumRevisionIsReached()
        {
            using var sandbox = new Sandbox();
            var main = sandbox.Write("main.json", Schema(5, "general", null));
            // Main revision 5 reaches minimum 3 but not minimum 9, so only the network schema is
            // merged.
            var reached = sandbox.Write("a.json", Schema(5, "network", 3));
            var notReached = sandbox.Write("b.json", Schema(5, "fax", 9));
            var output = sandbox.Path("out/merged.json");

            Assert.Equal(0, sandbox.Run("mergeschema", "--mainschema", main, "--subschema", reached + "," + notReached, "--output", output).ExitCode);
            var merged = File.ReadAllText(output);
            Assert.Contains("\"general\"", merged);
            Assert.Contains("\"network\"", merged);
            Assert.DoesNotContain("\"fax\"", merged);
            // The sub-schema revision info is not carried into the merged output.
            Assert.DoesNotContain("minimum_revision", merged);
        }

        [Fact]
        public void MergeSchemaErrorsEndWithTheirCodes()
        {
            using var sandbox = new Sandbox();
            var main = sandbox.Write("main.json", Schema(5, "general", null));
            var text = sandbox.Write("sub.txt", Schema(5, "network", 3));
            var broken = sandbox.Write("broken.json", "{ \"properties\": ");
            var output = sandbox.Path("merged.json");

            Assert.Equal(InvalidOptionParsed, sandbox.Run("mergeschema", "--mainschema", main, "--output", output).ExitCode);
            var noSub = sandbox.Run("mergeschema", "--mainschema", main, "--subschema", sandbox.Path("no.json"), "--output", output);
            Assert.Equal(InvalidArgument, noSub.ExitCode);
            Assert.Contains("The specified sub schema file does not exist.", noSub.Output);
            // The .txt extension alone is refused, though its content is a valid sub-schema.
            Assert.Equal(InvalidOptionParsed, sandbox.Run("mergeschema", "--mainschema", main, "--subschema", text, "--output", output).ExitCode);
            Assert.Equal(MergeSchemaSchemaParseError, sandbox.Run("mergeschema", "--mainschema", main, "--subschema", broken, "--output", output).ExitCode);
            // None of the failed runs leaves the output file behind.
            Assert.False(File.Exists(output));
        }

        /// <summary>
        /// Main schemas pass null and get no sub_schema_infomation block; sub schemas carry their
        /// minimum revision there.
        /// </summary>
        private static string Schema(int revision, string setting, int? minimumRevision) =>
            "{ \"properties\": { \"attributes\": { \"properties\": { \"schema_revision\": { \"default\": " + revision + " }"
          + (minimumRevision == null
                 ? ""
                 : ", \"sub_schema_infomation\": { \"items\": [ { \"properties\": { \"minimum_revision\": { \"default\": " + minimumRevision + " } } } ] }")
          + " } }, \"" + setting + "\": { \"type\": \"object\" } } }";
    }
}
