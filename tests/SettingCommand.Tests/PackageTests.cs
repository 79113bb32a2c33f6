/*
 * Tests of pack, unpack, dkeycreate and convertsetting, run through Sandbox.Run on files the test
 * writes. Files go through plain .dpk packages and password-protected .edpk packages and must come
 * back byte for byte. Failing cases are checked only by exit code and, where given, message text.
 * Settings is a minimal settings document at schema revision 3, which convertsetting restamps.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SettingCommand.Tests
{
    public class PackageTests
    {
        // Exit codes: AppLayerResult as is, CallbackResult as 100 + its value.
        private const int InvalidOptionParsed = 1;
        private const int FailedSchemaConvert = 6;
        /// <summary>
        /// The callback codes here are 100 plus the callback value; for example 105 is 100 plus 5.
        /// </summary>
        private const int InvalidArgument = 105;
        private const int UnknownError = 106;
        private const int ExCipherErrorPackageExtraction = 109;
        private const int ExCipherErrorDpkOpen = 110;

        private const string Settings = "{ \"attributes\": { \"software_id\": \"pns_firmware\", \"schema_revision\": 3 }, \"general\": { \"sleep_time\": 9 } }";

        [Fact]
        public void PackAndUnpackGiveBackEveryFileByteForByte()
        {
            using var sandbox = new Sandbox();
            var json = sandbox.Write("s.json", Settings);
            var binary = sandbox.Path("b.bin");
            // Arbitrary binary bytes, to show that packing does not alter non-text content.
            File.WriteAllBytes(binary, new byte[] { 0, 1, 2, 255, 254, 80, 75 });

            // --packfiles takes a comma-separated list of paths, and the same two files go into
            // both a plain and an encrypted package.
            Assert.Equal(0, sandbox.Run("pack", "--packfiles", json + "," + binary, "--output", sandbox.Path("out.dpk")).ExitCode);
            Assert.Equal(0, sandbox.Run("pack", "--packfiles", json + "," + binary, "--output", sandbox.Path("out.edpk"), "--password", "P").ExitCode);
            Assert.Equal(0, sandbox.Run("unpack", "--file", sandbox.Path("out.dpk"), "--unpackdir", sandbox.Path("plain")).ExitCode);
            // The encrypted package unpacks only with the password it was packed with.
            Assert.Equal(0, sandbox.Run("unpack", "--file", sandbox.Path("out.edpk"), "--unpackdir", sandbox.Path("encrypted"), "--password", "P").ExitCode);

            foreach (var folder in new[] { "plain", "encrypted" })
            {
                // Files come out under their own names directly in the unpack folder.
                Assert.Equal(File.ReadAllBytes(json), File.ReadAllBytes(sandbox.Path(folder + "/s.json")));
                Assert.Equal(File.ReadAllBytes(binary), File.ReadAllBytes(sandbox.Path(folder + "/b.bin")));
            }
        }

        [Fact]
        public void PackAndUnpackErrorsEndWithTheirCodes()
        {
            using var sandbox = new Sandbox();
            var json = sandbox.Write("s.json", Settings);
            sandbox.Run("pack", "--packfiles", json, "--output", sandbox.Path("out.edpk"), "--password", "P");

            // A wrong password on an encrypted package gives 109, together with the message.
            var wrong = sandbox.Run("unpack", "--file", sandbox.Path("out.edpk"), "--unpackdir", sandbox.Path("d"), "--password", "X");
            Assert.Equal(ExCipherErrorPackageExtraction, wrong.ExitCode);
            Assert.Contains("Package extraction error. Make sure you specified the correct password.", wrong.Output);
            // Unpacking without --unpackdir prints a message naming that option.
            Assert.Contains("--unpackdir", sandbox.Run("unpack", "--file", sandbox.Path("out.edpk")).Output);

            var missing = sandbox.Run("pack", "--packfiles", sandbox.Path("none.json"), "--output", sandbox.Path("x.dpk"));
            Assert.Equal(InvalidArgument, missing.ExitCode);
            Assert.Contains("Make sure the file you want exists: ", missing.Output);

            // A zip whose single entry name starts with "../" would land outside the unpack
            // folder.
            using (var zip = new ZipOutputStream(File.Create(sandbox.Path("evil.dpk"))))
            {
                zip.PutNextEntry(new ZipEntry("../escaped.txt"));
                zip.Write(new byte[] { 65 }, 0, 1);
            }

            // Unpacking it into d/inner fails with 110, and nothing appears in the parent folder
            // d.
            Assert.Equal(ExCipherErrorDpkOpen, sandbox.Run("unpack", "--file", sandbox.Path("evil.dpk"), "--unpackdir", sandbox.Path("d/inner")).ExitCode);
            Assert.False(File.Exists(sandbox.Path("d/escaped.txt")));
        }

        [Fact]
        public void DeployKeyCreateRefusesAnOutputThatIsNoDkey()
        {
            using var sandbox = new Sandbox();
            // An output path with a .txt extension is refused as an option error.
            Assert.Equal(InvalidOptionParsed, sandbox.Run("dkeycreate", "--devicepassword", "D", "--dkeypassword", "K", "--output", sandbox.Path("k.txt")).ExitCode);
        }

        [Fact]
        public void ConvertSettingStampsTheTargetRevisionIntoJsonAndPackages()
        {
            using var sandbox = new Sandbox();
            var json = sandbox.Write("s.json", Settings);
            // --revision 7 is written into attributes.schema_revision of the output.
            Assert.Equal(0, sandbox.Run("convertsetting", "--source", json, "--destination", sandbox.Path("c7.json"), "--revision", "7").ExitCode);
            Assert.Equal(7, (int)JObject.Parse(File.ReadAllText(sandbox.Path("c7.json")))["attributes"]["schema_revision"]);
            // Without --revision the output is stamped 10.
            Assert.Equal(0, sandbox.Run("convertsetting", "--source", json, "--destination", sandbox.Path("newest.json")).ExitCode);
            Assert.Equal(10, (int)JObject.Parse(File.ReadAllText(sandbox.Path("newest.json")))["attributes"]["schema_revision"]);

            sandbox.Run("pack", "--packfiles", json, "--output", sandbox.Path("in.edpk"), "--password", "P");
            // Given an .edpk source, the result is written as out/c.edpk even though the
            // destination ends in .json, and it is encrypted with the same password.
            Assert.Equal(0, sandbox.Run("convertsetting", "--source", sandbox.Path("in.edpk"), "--destination", sandbox.Path("out/c.json"), "--password", "P", "--revision", "4").ExitCode);
            sandbox.Run("unpack", "--file", sandbox.Path("out/c.edpk"), "--unpackdir", sandbox.Path("u"), "--password", "P");
            // The settings file inside the converted package carries the requested revision 4.
            Assert.Equal(4, (int)JObject.Parse(File.ReadAllText(sandbox.Path("u/s.json")))["attributes"]["schema_revision"]);
        }

        [Fact]
        public void ConvertSettingErrorsEndWithTheirCodes()
        {
            using var sandbox = new Sandbox();
            var json = sandbox.Write("s.json", Settings);
            sandbox.Run("pack", "--packfiles", json, "--output", sandbox.Path("in.edpk"), "--password", "P");

            // JSON without an attributes block cannot be converted and gives 6.
            Assert.Equal(FailedSchemaConvert, sandbox.Run("convertsetting", "--source", sandbox.Write("n.json", "{ \"general\": {} }"), "--destination", sandbox.Path("o.json")).ExitCode);
            Assert.Equal(ExCipherErrorPackageExtraction, sandbox.Run("convertsetting", "--source", sandbox.Path("in.edpk"), "--destination", sandbox.Path("o.json"), "--password", "Q").ExitCode);
            Assert.Equal(InvalidArgument, sandbox.Run("convertsetting", "--source", sandbox.Path("none.json"), "--destination", sandbox.Path("o.json")).ExitCode);
            // A source with a .txt extension is refused as an option error, even though its
            // content is valid settings.
            Assert.Equal(InvalidOptionParsed, sandbox.Run("convertsetting", "--source", sandbox.Write("s.txt", Settings), "--destination", sandbox.Path("o.json")).ExitCode);

            // This package contains only a non-JSON file, so convertsetting has no settings to
            // convert and ends with 106.
            sandbox.Run("pack", "--packfiles", sandbox.Write("b.bin", "abc"), "--output", sandbox.Path("nojson.dpk"));
            Assert.Equal(UnknownError, sandbox.Run("convertsetting", "--source", sandbox.Path("nojson.dpk"), "--destination", sandbox.Path("o.json")).ExitCode);
        }
    }
}
