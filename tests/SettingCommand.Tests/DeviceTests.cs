using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SettingCommand.Tests
{
    public class DeviceTests
    {
        private const string Printer1 = "127.0.0.11";

        private const string Password1 = "Initpass01";

        /// <summary>
        /// The attributes block marks the text as pns settings JSON; the general and network
        /// sections are what the printer should end up holding.
        /// </summary>
        private const string Settings = @"{""attributes"":{""software_id"":""pns_firmware"",""schema_revision"":3},
                                          ""general"":{""sleep_time"":9,""toner_save"":true},""network"":{""dns_server"":""1.2.3.4""}}";

        /// <summary>
        /// The value is pasted in raw, so passing "null" gives a JSON null rather than a string.
        /// </summary>
        private static string SleepTime(string value) => $@"{{""attributes"":{{""software_id"":""pns_firmware""}},""general"":{{""sleep_time"":{value}}}}}";

        /// <summary>
        /// Fixes the printer and Password1 and appends any extra options after them, so a test
        /// names only what differs.
        /// </summary>
        private static (int ExitCode, string Output) Apply(Sandbox sandbox, string file, params string[] more) =>
            sandbox.Run(new[] { "apply", "--ip", Printer1, "--file", file, "--password", Password1 }.Concat(more).ToArray());

        /// <summary>
        /// The printer's stored settings hold no attributes block, so the expected object drops it;
        /// for Settings that leaves the general and network sections.
        /// </summary>
        private static JObject Expected(string settings)
        {
            var expected = JObject.Parse(settings);
            expected.Remove("attributes");
            return expected;
        }

        /// <summary>
        /// JToken.DeepEquals compares the JSON trees by content, so the comparison does not depend
        /// on the exact text of the file.
        /// </summary>
        private static void AssertSettings(Sandbox sandbox, string ip, JObject expected) =>
            Assert.True(JToken.DeepEquals(expected, sandbox.Device(ip)["Settings"]));

        /// <summary>
        /// Parses only the first zip entry. A password lets SharpZipLib read the AES entries that
        /// ArchiveToDpkData writes for an .edpk.
        /// </summary>
        private static JObject ReadPackage(string path, string password = null)
        {
            using var zip = new ZipFile(path) { Password = password };
            return JObject.Parse(new StreamReader(zip.GetInputStream(zip[0])).ReadToEnd());
        }

        [Fact]
        public void ApplyPutsTheSettingsIntoThePrinter()
        {
            using var sandbox = new Sandbox();
            var file = sandbox.Write("s.json", Settings);
            var byIp = Apply(sandbox, file);
            Assert.Equal(0, byIp.ExitCode);
            Assert.Contains("State: Processing", byIp.Output);
            Assert.Contains("Result: Success", byIp.Output);
            AssertSettings(sandbox, Printer1, Expected(Settings));
        }

        [Fact]
        public void ApplyOpensDpkAndEdpkWithThePasswordOrTheDeployKey()
        {
            using var sandbox = new Sandbox();
            sandbox.Write("s.json", Settings);
            sandbox.Run("pack", "--packfiles", "s.json", "--output", "s.dpk");
            // pack without --password writes a plain .dpk, which apply opens with no package
            // password.
            Assert.Equal(0, Apply(sandbox, "s.dpk").ExitCode);
            AssertSettings(sandbox, Printer1, Expected(Settings));

            // an .edpk opened with --password, which is the device password too
            sandbox.Write("e.json", SleepTime("4"));
            sandbox.Run("pack", "--packfiles", "e.json", "--output", "same.edpk", "--password", Password1);
            Assert.Equal(0, Apply(sandbox, "same.edpk").ExitCode);
            Assert.Equal(4, (int)sandbox.Device(Printer1)["Settings"]["general"]["sleep_time"]);

            // a deploy key whose edpk password differs from the device password
            sandbox.Write("k.json", SleepTime("7"));
            sandbox.Run("pack", "--packfiles", "k.json", "--output", "k.edpk", "--password", "PkgPass99");
            sandbox.Run("dkeycreate", "--devicepassword", Password1, "--edpkpassword", "PkgPass99", "--dkeypassword", "K", "--output", "k.dkey");
            // No --password is given here; both the device password and the edpk password come out
            // of k.dkey once K decrypts it.
            var withKey = sandbox.Run("apply", "--ip", Printer1, "--file", "k.edpk", "--dkey", "k.dkey", "--dkeypassword", "K");
            Assert.Equal(0, withKey.ExitCode);
            Assert.Equal(7, (int)sandbox.Device(Printer1)["Settings"]["general"]["sleep_time"]);

            // Without the key, Password1 does not open k.edpk, and ExtractDpkData yields an empty
            // list. That gives the same 111 and settings-file message as a file that is no pns
            // settings.
            var wrongPackagePassword = Apply(sandbox, "k.edpk");
            // Aliases such as SUCCESS and PROCESSING take no number of their own, so
            // ExFileMgmtMissingMandatoryArgument is 11 and the exit code is 100 + 11 = 111.
            Assert.Equal(111, wrongPackagePassword.ExitCode); // 100 + CallbackResult.ExFileMgmtMissingMandatoryArgument
            Assert.Contains("settings file", wrongPackagePassword.Output);
        }

        [Fact]
        public void ApplyRefusesAWrongPasswordAnUnknownPrinterAndWrongOptions()
        {
            using var sandbox = new Sandbox();
            var file = sandbox.Write("s.json", Settings);
            var wrong = sandbox.Run("apply", "--ip", Printer1, "--file", file, "--password", "Wrong#pass1");
            Assert.Equal(104, wrong.ExitCode); // 100 + CallbackResult.AuthError

            var unknown = sandbox.Run("apply", "--ip", "127.0.0.99", "--file", file, "--password", Password1);
            Assert.Equal(103, unknown.ExitCode); // 100 + CallbackResult.NotFoundSpecifiedDevice
            Assert.Contains("Make sure the device is connected.", unknown.Output);

            // This JSON has no attributes block with software_id pns_firmware, so it is refused
            // like an unopenable package.
            var notPns = Apply(sandbox, sandbox.Write("n.json", @"{""general"":{}}"));
            Assert.Equal(111, notPns.ExitCode); // 100 + CallbackResult.ExFileMgmtMissingMandatoryArgument
            Assert.Contains("settings file", notPns.Output);

            var model = Apply(sandbox, file, "--model", "MF");
            Assert.Equal(1, model.ExitCode); // AppLayerResult.InvalidOptionParsed
            Assert.Contains("--model", model.Output);

            // The table file does not exist, which is refused as an argument error (105), unlike
            // the option errors around it that give 1.
            var noPjlTable = Apply(sandbox, file, "--pjltable", "none.csv");
            Assert.Equal(105, noPjlTable.ExitCode); // 100 + CallbackResult.InvalidArgument
            Assert.Contains("--pjltable does not exist", noPjlTable.Output);

            // e.txt is actually written, so only its extension is wrong.
            var enumTable = Apply(sandbox, file, "--enumtable", sandbox.Write("e.txt", ""));
            Assert.Equal(1, enumTable.ExitCode); // AppLayerResult.InvalidOptionParsed
            Assert.Contains(".csv or .bin for --enumtable", enumTable.Output);
        }

        [Fact]
        public void ApplyHandsTheSchemaSkipValidateAndSkipVerifyToTheDeploy()
        {
            using var sandbox = new Sandbox();
            var file = sandbox.Write("s.json", Settings);
            // The schema names only general's sleep_time and toner_save, while Settings also
            // carries a network section.
            var schema = sandbox.Write("schema.json", @"{""properties"":{""general"":{""properties"":{""sleep_time"":{},""toner_save"":{}}}}}");
            Assert.Equal(120, Apply(sandbox, file, "--schema", schema).ExitCode); // 100 + CallbackResult.ValidationError
            Assert.Equal(0, Apply(sandbox, file, "--schema", schema, "--skipvalidate").ExitCode);

            // a null setting is not taken by the printer, so reading it back differs
            var nulled = sandbox.Write("null.json", SleepTime("null"));
            Assert.Equal(121, Apply(sandbox, nulled).ExitCode); // 100 + CallbackResult.VerifyError
            Assert.Equal(0, Apply(sandbox, nulled, "--skipverify").ExitCode);
        }

        [Fact]
        public void ApplyAndRetrieveCopyTheGivenFileBesideTheTextLogWhenConfigured()
        {
            using var sandbox = new Sandbox();
            // Turns on copying of each file given with --file into the log folder, for this
            // sandbox only.
            sandbox.SetConfig("DeploySpecifiedFileOutput", "true");

            var settings = sandbox.Write("s.json", Settings);
            Assert.Equal(0, Apply(sandbox, settings).ExitCode);
            // retrieve also gets --file, so it too leaves a copy.
            Assert.Equal(0, sandbox.Run("retrieve", "--ip", Printer1, "--file", settings, "--password", Password1, "--output", "r.dpk").ExitCode);
            // Logger keeps its text log under LocalApplicationData/SettingCommand/Log; on Unix,
            // .NET takes LocalApplicationData from XDG_DATA_HOME, which the test expects inside
            // the sandbox's xdg folder.
            var logFolder = sandbox.Path(Path.Combine("xdg", "SettingCommand", "Log"));
            foreach (var name in new[] { "apply", "retrieve" })
            {
                // The name part before the IP is matched by a wildcard; Single demands exactly one
                // copy per command.
                var copied = Directory.GetFiles(logFolder, $"*_{Printer1}_{name}_specified_file.bin").Single();
                // The copy matches the given file text for text, not just as equal JSON.
                Assert.Equal(Settings, File.ReadAllText(copied));
            }
        }

        [Fact]
        public void RetrieveWritesThePrinterSettingsAsDpkOrEdpk()
        {
            using var sandbox = new Sandbox();
            Assert.Equal(0, sandbox.Run("retrieve", "--ip", Printer1, "--password", Password1, "--output", "out.dpk").ExitCode);
            // Only this retrieve ran, so the status log holds exactly one entry, under the
            // ElectronicConfirmation category.
            Assert.StartsWith("ElectronicConfirmation ", (string)sandbox.Device(Printer1)["StatusLog"].Single());
            var package = ReadPackage(sandbox.Path("out.dpk"));
            Assert.Equal("pns_firmware", (string)package["attributes"]["software_id"]);
            Assert.True((int)package["attributes"]["schema_revision"] > 0);
            package.Remove("attributes");
            // Once its attributes are removed, the package holds exactly the printer's settings.
            Assert.True(JToken.DeepEquals(sandbox.Device(Printer1)["Settings"], package));

            Assert.Equal(0, sandbox.Run("retrieve", "--ip", Printer1, "--password", Password1, "--output", "out.edpk").ExitCode);
            // With no package password given, the .edpk is encrypted under the device password.
            // Nothing was applied in this new sandbox, so 5 is the printer's starting sleep time.
            Assert.Equal(5, (int)ReadPackage(sandbox.Path("out.edpk"), Password1)["general"]["sleep_time"]);
        }

        [Fact]
        public void RetrieveRefusesAWrongPasswordAndAMissingOrWrongOutput()
        {
            using var sandbox = new Sandbox();
            var wrong = sandbox.Run("retrieve", "--ip", Printer1, "--password", "Wrong#pass1", "--output", "out.dpk");
            Assert.Equal(104, wrong.ExitCode); // 100 + CallbackResult.AuthError

            var zip = sandbox.Run("retrieve", "--ip", Printer1, "--password", Password1, "--output", "out.zip");
            Assert.Equal(1, zip.ExitCode); // AppLayerResult.InvalidOptionParsed
            // Only .dpk and .edpk are accepted for --output.
            Assert.Contains(".dpk or .edpk for --output", zip.Output);

            var none = sandbox.Run("retrieve", "--ip", Printer1, "--password", Password1);
            Assert.Equal(1, none.ExitCode); // AppLayerResult.InvalidOptionParsed
            Assert.Contains("No output option set", none.Output);
        }

        [Fact]
        public void SetPasswordTakesTheNewPasswordFromADeployKey()
        {
            using var sandbox = new Sandbox();
            // The key holds only a device password and no edpk password.
            sandbox.Run("dkeycreate", "--devicepassword", "Dk#Pass2024", "--dkeypassword", "K", "--output", "d.dkey");
            Assert.Equal(0, sandbox.Run("setpassword", "--ip", Printer1, "--dkey", "d.dkey", "--dkeypassword", "K").ExitCode);
            // setpassword takes the new administrator password from the key's device password.
            Assert.Equal("Dk#Pass2024", (string)sandbox.Device(Printer1)["AdminPassword"]);
        }

        [Fact]
        public void SetPasswordRefusesAWrongLengthOrAWeakPasswordAndTakesAStrongOne()
        {
            using var sandbox = new Sandbox();
            // Ab1 has three characters, outside the 8 to 32 range, giving 13.
            var length = sandbox.Run("setpassword", "--ip", Printer1, "--newpassword", "Ab1", "--password", Password1);
            Assert.Equal(13, length.ExitCode); // AppLayerResult.PasswordLengthIsWrong
            Assert.Contains("The password length must be between 8 and 32.", length.Output);

            // abcdefgh1 holds lowercase letters and a digit, two of the four kinds
            // StringUtil.IsMatchWithWeakPassword counts, which is fewer than three, so it gives
            // 14.
            var weak = sandbox.Run("setpassword", "--ip", Printer1, "--newpassword", "abcdefgh1", "--password", Password1);
            Assert.Equal(14, weak.ExitCode); // AppLayerResult.WeakPassword
            Assert.Contains("The password must consist of at least three of the following: lowercase letters (a-z), uppercase letters (A-Z)", weak.Output);
            Assert.Equal(Password1, (string)sandbox.Device(Printer1)["AdminPassword"]);

            // Abcdefgh1 adds an uppercase letter, making three kinds, which is enough.
            Assert.Equal(0, sandbox.Run("setpassword", "--ip", Printer1, "--newpassword", "Abcdefgh1", "--password", Password1).ExitCode);
            Assert.Equal("Abcdefgh1", (string)sandbox.Device(Printer1)["AdminPassword"]);
            // Single shows that the two refused attempts left no status entry; only the accepted
            // change did.
            Assert.StartsWith("AdministratorPasswordSettings ", (string)sandbox.Device(Printer1)["StatusLog"].Single());
        }
    }
}
