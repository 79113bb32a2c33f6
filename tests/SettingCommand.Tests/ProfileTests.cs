/*
 * Tests of profile-driven commands. A CSV profile gives one row per printer, and the result CSV
 * repeats each row with Result and ResultDetail columns appended. A run in which any row fails
 * ends with ProcessedInMapplyMode instead of 0. Printer state read back through Device shows which
 * rows took effect, since Settings sets sleep_time to 42. Later tests cover profiles read from a
 * password zip, passwords taken from a deploy key, the profile errors, and the one-printer
 * commands run once per row.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace SettingCommand.Tests
{
    public class ProfileTests
    {
        // Exit codes: AppLayerResult as is, CallbackResult as 100 + its value.
        private const int InvalidOptionParsed = 1;
        private const int OpenCollectionFileFailure = 9;
        private const int InvalidCollectionFile = 10;
        private const int ProcessedInMapplyMode = 11;
        private const int DuplicateDevices = 17;

        /// <summary>
        /// A printer showing sleep_time 42 afterwards received this file.
        /// </summary>
        private const string Settings = "{ \"attributes\": { \"software_id\": \"pns_firmware\" }, \"general\": { \"sleep_time\": 42 } }";

        [Fact]
        public void ApplyWithAProfileAppliesEachRowOnceAndReportsTheRowsThatFail()
        {
            using var sandbox = new Sandbox();
            sandbox.Write("s.json", Settings);
            sandbox.Write("other.json", "{ \"general\": { \"sleep_time\": 1 } }");
            // Both printers succeed, then fail on three rows: an address no printer answers, a
            // missing file, and a settings file without attributes.
            var profile = sandbox.Write("p.csv", "IpAddress,Password,FilePath\n127.0.0.11,Initpass01,s.json\n127.0.0.12,Admin#2024x,s.json\n"
                                              + "127.0.0.99,x,s.json\n127.0.0.11,Initpass01,none.json\n127.0.0.12,Admin#2024x,other.json\n");

            var run = sandbox.Run("apply", "--profile", profile, "--csvdelim", "comma", "--result", sandbox.Path("r.csv"));
            // Any failed row turns the exit code into 11.
            Assert.Equal(ProcessedInMapplyMode, run.ExitCode);
            // The summary line is printed once for the whole profile, not once per row.
            Assert.Single(Regex.Matches(run.Output, "Result: "));
            Assert.Equal(42, (int)sandbox.Device("127.0.0.11")["Settings"]["general"]["sleep_time"]);
            // The second printer keeps 42, so its later failing row with other.json did not
            // overwrite the earlier value.
            Assert.Equal(42, (int)sandbox.Device("127.0.0.12")["Settings"]["general"]["sleep_time"]);
            var rows = File.ReadAllLines(sandbox.Path("r.csv"));
            Assert.Equal("IpAddress,Password,FilePath,Result,ResultDetail", rows[0]);
            Assert.Contains("127.0.0.11,Initpass01,s.json,Success,Success", rows);
            Assert.Contains("127.0.0.99,x,s.json,Error,Make sure the device is connected.", rows);
            Assert.Contains(rows, r => r.StartsWith("127.0.0.11,Initpass01,none.json,Error,Make sure the file you want exists"));
            Assert.Contains(rows, r => r.StartsWith("127.0.0.12,Admin#2024x,other.json,Error,"));
        }

        [Fact]
        public void MapplyWithCreateFileOnlyWritesTheFilesAndSendsNothing()
        {
            using var sandbox = new Sandbox();
            sandbox.Write("s.json", Settings);
            var profile = sandbox.Write("p.csv", "IpAddress,Password,FilePath\n127.0.0.11,Initpass01,s.json\n127.0.0.12,Admin#2024x,s.json\n");

            var run = sandbox.Run("mapply", "--profile", profile, "--csvdelim", "comma", "--result", sandbox.Path("r.csv"),
                                  "--outputdir", sandbox.Path("out"), "--createfileonly");
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(Settings, File.ReadAllText(sandbox.Path("out/s.json")));
            // The first printer keeps 5, its value before the run.
            Assert.Equal(5, (int)sandbox.Device("127.0.0.11")["Settings"]["general"]["sleep_time"]);
        }

        [Fact]
        public void AnExportedProfileRunsWithMapplyFromAZipUnderItsPasswordAndADeployKeySuppliesThePasswords()
        {
            using var sandbox = new Sandbox();
            sandbox.Write("s.json", Settings);
            Assert.Equal(0, sandbox.Run("exportprofile", "--output", sandbox.Path("p.csv"), "--csvdelim", "semicolon").ExitCode);
            var lines = File.ReadAllLines(sandbox.Path("p.csv"));
            // Each exported row ends in six empty fields, which are replaced by that printer's
            // password and s.json. The row containing ".11;" gets the first printer's password,
            // and every other row gets the second printer's.
            var filled = lines.Take(1).Concat(lines.Skip(1).Select(l => Regex.Replace(l, ";;;;;;$", l.Contains(".11;") ? ";Initpass01;s.json;;;;" : ";Admin#2024x;s.json;;;;")));
            using (var zip = new ZipOutputStream(File.Create(sandbox.Path("p.zip"))) { Password = "Z" })
            {
                // The entry is written with 256-bit AES under password Z, which --profilepassword
                // must supply.
                zip.PutNextEntry(new ZipEntry("p.csv") { AESKeySize = 256 });
                var bytes = System.Text.Encoding.UTF8.GetBytes(string.Join("\n", filled));
                zip.Write(bytes, 0, bytes.Length);
            }

            var run = sandbox.Run("mapply", "--profile", sandbox.Path("p.zip"), "--profilepassword", "Z", "--csvdelim", "semicolon", "--result", sandbox.Path("r.csv"));
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(42, (int)sandbox.Device("127.0.0.12")["Settings"]["general"]["sleep_time"]);

            // The deploy key carries the first printer's real password under the key password K.
            sandbox.Run("dkeycreate", "--devicepassword", "Initpass01", "--dkeypassword", "K", "--output", sandbox.Path("k.dkey"));
            var profile = sandbox.Write("w.csv", "IpAddress;Password;FilePath\n127.0.0.11;wrong;s.json\n");
            // The row holds a wrong password, yet the run exits with 0, so the password from the
            // key is the one used.
            Assert.Equal(0, sandbox.Run("mapply", "--profile", profile, "--csvdelim", "semicolon", "--dkey", sandbox.Path("k.dkey"), "--dkeypassword", "K").ExitCode);
        }

        [Fact]
        public void ProfileErrorsEndWithTheirCodes()
        {
            using var sandbox = new Sandbox();
            sandbox.Write("s.json", Settings);
            var noFile = sandbox.Write("nofile.csv", "IpAddress,Password\n127.0.0.11,Initpass01\n");
            var twice = sandbox.Write("twice.csv", "IpAddress,Password,FilePath\n127.0.0.11,Initpass01,s.json\n127.0.0.11,Initpass01,s.json\n");

            var missingColumn = sandbox.Run("mapply", "--profile", noFile, "--csvdelim", "comma");
            // A profile without the FilePath column gives 10, and the message names the column.
            Assert.Equal(InvalidCollectionFile, missingColumn.ExitCode);
            Assert.Contains("FilePath", missingColumn.Output);
            Assert.Equal(OpenCollectionFileFailure, sandbox.Run("mapply", "--profile", sandbox.Path("none.csv")).ExitCode);
            // The --result path lies under s.json, which is a file, so the run fails as an option
            // error.
            Assert.Equal(InvalidOptionParsed, sandbox.Run("mapply", "--profile", twice, "--csvdelim", "comma", "--result", sandbox.Path("s.json/r.csv")).ExitCode);
            var duplicate = sandbox.Run("mapply", "--profile", twice, "--csvdelim", "comma");
            // Two rows for the same printer give 17, and the output names the printer's address.
            Assert.Equal(DuplicateDevices, duplicate.ExitCode);
            Assert.Contains("127.0.0.11", duplicate.Output);
        }

        [Fact]
        public void MsetPasswordChangesEachInitialPasswordOfTheProfile()
        {
            using var sandbox = new Sandbox();
            // The first printer still has its initial password, the second does not, and the third
            // row's new password has 5 characters.
            var profile = sandbox.Write("p.csv", "IpAddress,NewPassword\n127.0.0.11,Better#Pass1\n127.0.0.12,Better#Pass2\n127.0.0.12,short\n");

            Assert.Equal(ProcessedInMapplyMode, sandbox.Run("msetpassword", "--profile", profile, "--csvdelim", "comma", "--result", sandbox.Path("r.csv")).ExitCode);
            // Only the first printer's password changes.
            Assert.Equal("Better#Pass1", (string)sandbox.Device("127.0.0.11")["AdminPassword"]);
            Assert.Equal("Admin#2024x", (string)sandbox.Device("127.0.0.12")["AdminPassword"]);
            var rows = File.ReadAllLines(sandbox.Path("r.csv"));
            // The second printer's new-password row fails as a password error, and its stored
            // password stays as it was.
            Assert.Contains("127.0.0.12,Better#Pass2,Error,Make sure you specified the correct password.", rows);
            Assert.Contains(rows, r => r.StartsWith("127.0.0.12,short,Error,The password length must be between 8 and 32."));
        }

        [Fact]
        public void TheOnePrinterCommandsRunForEveryRowOfAProfile()
        {
            using var sandbox = new Sandbox();
            var settings = sandbox.Write("n.xml", "<NetworkSetting><OperationMode><AdvancedModeEnable>true</AdvancedModeEnable></OperationMode></NetworkSetting>");
            sandbox.Write("job.pjl", "@PJL SET COPIES=3\r\n");
            sandbox.Write("x.cpjl", "crypt");
            sandbox.Write("codes.txt", "CODE-1\n");
            var profile = sandbox.Write("p.csv", "IpAddress,Password,FilePath,CuiLockPassword,MachineId,ProfileDir\n"
                                              + "127.0.0.11,Initpass01,job.pjl,Lock#1,,\n127.0.0.12,Admin#2024x,job.pjl,Lock#1,,\n");
            // Appends the profile, delimiter and result path to the given arguments, checks the
            // exit code, and returns the result file's text.
            string Run(int exitCode, params string[] args)
            {
                Assert.Equal(exitCode, sandbox.Run(args.Concat(new[] { "--profile", profile, "--csvdelim", "comma", "--result", sandbox.Path("r.csv") }).ToArray()).ExitCode);
                return File.ReadAllText(sandbox.Path("r.csv"));
            }

            // The second printer has no filter support, so listfilter ends with 11 while the
            // result file still shows the first printer's filters.
            Assert.Contains("PJL: PJL filter A, PCL: No filter applied", Run(ProcessedInMapplyMode, "listfilter"));
            Assert.Contains("Secure Print", Run(0, "mlistactivefunc"));
            Run(0, "send");
            Assert.Equal("3", (string)sandbox.Device("127.0.0.12")["PjlVariables"]["COPIES"]);
            // The profile's CuiLockPassword column is what cuiunlock relies on below, where no
            // --cuilockpassword is given.
            Run(0, "cuilock", "--cuilockpassword", "unused");
            Assert.True((bool)sandbox.Device("127.0.0.12")["CuiLocked"]);
            Run(0, "cuiunlock");
            Assert.False((bool)sandbox.Device("127.0.0.12")["CuiLocked"]);
            // Write overwrites the same p.csv, so the profile variable now points at rows whose
            // FilePath names the encrypted job.
            sandbox.Write("p.csv", File.ReadAllText(profile).Replace("job.pjl", "x.cpjl"));
            Run(0, "cpsend", "--solutionproviderid", "S1", "--networksettingpath", settings);
            Assert.Contains(sandbox.Device("127.0.0.11")["DataReceived"], d => ((string)d).StartsWith("cpsend S1 "));
            // For activate, FilePath names the file holding the licence codes.
            sandbox.Write("p.csv", File.ReadAllText(profile).Replace("x.cpjl", sandbox.Path("codes.txt")));
            Run(ProcessedInMapplyMode, "activate", "--activateresult", sandbox.Path("act"), "--networksettingpath", settings);
            // The row's MachineId field is empty, yet the file is named after the machine id the
            // second printer reports in Row2.
            Assert.True(File.Exists(sandbox.Path("act/machine-0002.csv")));
        }

        [Fact]
        public void ApplyMupRegistersThePrintersThatSupportItAndConfirmMupReadsTheirState()
        {
            using var sandbox = new Sandbox();
            sandbox.Write("s.json", Settings);
            var profile = sandbox.Write("p.csv", "IpAddress,Password,FilePath,EdpkPassword\n127.0.0.11,Initpass01,s.json,\n127.0.0.12,Admin#2024x,s.json,\n127.0.0.99,x,s.json,\n");

            // The first printer registers, the second reports no support, and the unanswered
            // address fails, so the run ends with 11.
            Assert.Equal(ProcessedInMapplyMode, sandbox.Run("applymup", "--profile", profile, "--csvdelim", "comma", "--result", sandbox.Path("r.csv")).ExitCode);
            var rows = File.ReadAllLines(sandbox.Path("r.csv"));
            Assert.Contains("127.0.0.11,Initpass01,s.json,,Success,Registered", rows);
            Assert.Contains("127.0.0.12,Admin#2024x,s.json,,Error,Not supported", rows);

            // Turning on support for the second printer lets the wrong-password row reach
            // authentication.
            sandbox.ChangeDevice("127.0.0.12", d => d["MupSupport"] = true);
            var wrong = sandbox.Write("w.csv", "IpAddress,Password,FilePath,EdpkPassword\n127.0.0.12,wrong,s.json,\n");
            sandbox.Run("applymup", "--profile", wrong, "--csvdelim", "comma", "--result", sandbox.Path("w-r.csv"));
            Assert.Contains("127.0.0.12,wrong,s.json,,Error,Make sure you specified the correct password.", File.ReadAllLines(sandbox.Path("w-r.csv")));

            Assert.Equal(ProcessedInMapplyMode, sandbox.Run("confirmmup", "--profile", profile, "--csvdelim", "comma", "--result", sandbox.Path("c.csv")).ExitCode);
            var confirmed = File.ReadAllLines(sandbox.Path("c.csv"));
            Assert.Contains("127.0.0.11,Initpass01,s.json,,Success,Registered", confirmed);
            // Confirmation reports that the second printer is unregistered and carries the failure
            // recorded by the wrong-password attempt.
            Assert.Contains(confirmed, r => r.StartsWith("127.0.0.12,Admin#2024x,s.json,,Success,Unregistered - Registration failed. Make sure you specified the correct password."));
        }
    }
}
