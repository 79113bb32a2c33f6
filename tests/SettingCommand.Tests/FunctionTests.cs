/*
 * Tests of the commands that talk to a single printer. Each runs in a fresh Sandbox and checks the
 * exit code, console text and printer state read back through Device. Exit codes are compared
 * either with InvalidOption or as 100 plus a callback value, with that value's name beside the
 * check. Commands that need advanced operation mode receive the AdvancedMode XML as their network
 * settings file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SettingCommand.Tests
{
    /// <summary>
    /// One printer's data and functions: send, read, cpsend, cuilock, cuiunlock, listactivefunc, listfilter, activate.
    /// </summary>
    public class FunctionTests
    {
        /// <summary>
        /// The first sandbox printer. Password is its administrator password; the second printer
        /// uses a different one.
        /// </summary>
        private const string Printer = "127.0.0.11";

        private const string Password = "Initpass01";

        // ExitCode.ToExitCode(AppLayerResult.InvalidOptionParsed)
        private const int InvalidOption = 1;

        private const string AdvancedMode =
            "<NetworkSetting><OperationMode><AdvancedModeEnable>true</AdvancedModeEnable></OperationMode></NetworkSetting>";

        /// <summary>
        /// Turns text into space-separated two-digit uppercase hex bytes, for example "AB" into "41
        /// 42", the form in which read prints an answer.
        /// </summary>
        private static string Hex(string text) => String.Join(" ", Encoding.ASCII.GetBytes(text).Select(b => b.ToString("X2")));

        [Fact]
        public void SendDeliversTheFile()
        {
            using var sandbox = new Sandbox();
            // The job contains an escape character and CRLF line ends. Comparing it in Base64
            // checks that every byte arrives unchanged.
            var job = "\u001b%-12345X@PJL\r\n@PJL SET COPIES=3\r\n@PJL DEFAULT PAPER = A4\r\nhello\r\n";
            sandbox.Write("job.pjl", job);

            var sent = sandbox.Run("send", "--ip", Printer, "--file", "job.pjl");

            Assert.Equal(0, sent.ExitCode);
            var device = sandbox.Device(Printer);
            // Single means the file was delivered exactly once, recorded as the command name
            // followed by the Base64 of its bytes.
            Assert.Equal("send " + Convert.ToBase64String(Encoding.ASCII.GetBytes(job)), (string)device["DataReceived"].Single());
            Assert.StartsWith("System ", (string)device["StatusLog"].Single());

            var missing = sandbox.Run("send", "--ip", Printer, "--file", "nothing.pjl");
            Assert.Contains("The specified file does not exist.", missing.Output);
            // 113 is 100 plus 13.
            Assert.Equal(100 + 13, missing.ExitCode); // CallbackResult.CsvFileNotFoundException
        }

        [Fact]
        public void ReadPrintsTheAnswerAsBytesOrWritesItToTheOutput()
        {
            using var sandbox = new Sandbox();
            sandbox.Write("q.pjl", "@PJL INFO ID\r\n");

            // With --output the answer goes to a file, whose folder the command creates.
            var written = sandbox.Run("read", "--ip", Printer, "--file", "q.pjl", "--output", "out/r.bin");
            Assert.Equal(0, written.ExitCode);
            var answer = File.ReadAllText(sandbox.Path("out/r.bin"), Encoding.ASCII);
            Assert.NotEmpty(answer);

            var printed = sandbox.Run("read", "--ip", Printer, "--file", "q.pjl");
            Assert.Equal(0, printed.ExitCode);
            // The answer printed without --output must be the hex form of the bytes written to the
            // file by the earlier run.
            Assert.Contains(Hex(answer), printed.Output);
        }

        [Fact]
        public void ReadRefusesAFileThatIsNotPjlAndEndsWithAnErrorWhenNothingIsAsked()
        {
            using var sandbox = new Sandbox();
            // The content is a query, but the .txt extension alone causes the refusal below.
            sandbox.Write("q.txt", "@PJL INQUIRE COPIES\r\n");
            sandbox.Write("set.pjl", "@PJL SET COPIES=3\r\n");

            var notPjl = sandbox.Run("read", "--ip", Printer, "--file", "q.txt");
            Assert.Equal(InvalidOption, notPjl.ExitCode);
            Assert.Contains("Specify the file whose extension is .pjl for --file.", notPjl.Output);

            // A valid .pjl file that only sets values asks nothing, and the read fails with 119.
            var noQuery = sandbox.Run("read", "--ip", Printer, "--file", "set.pjl");
            Assert.Equal(100 + 19, noQuery.ExitCode); // CallbackResult.GetInformationFailed
            Assert.Contains("Result: GetInformationFailed", noQuery.Output);
        }

        [Fact]
        public void CpSendRecordsTheDataForTheSolutionProviderInAdvancedModeOnlyAndNeedsTheProvider()
        {
            using var sandbox = new Sandbox();
            sandbox.Write("x.cpjl", "encrypted");
            sandbox.Write("on.xml", AdvancedMode);
            sandbox.Write("off.xml", "<NetworkSetting />");
            // Builds the cpsend arguments, varying only the settings file and the password.
            string[] CpSend(string settings, string password) =>
                new[] { "cpsend", "--ip", Printer, "--file", "x.cpjl", "--solutionproviderid", "S1", "--networksettingpath", settings, "--password", password };

            Assert.Equal(0, sandbox.Run(CpSend("on.xml", Password)).ExitCode);
            // The recorded entry carries the provider id given by --solutionproviderid before the
            // Base64 of the file.
            Assert.Equal("cpsend S1 " + Convert.ToBase64String(Encoding.ASCII.GetBytes("encrypted")),
                         (string)sandbox.Device(Printer)["DataReceived"].Single());
            Assert.StartsWith("CryptPjl ", (string)sandbox.Device(Printer)["StatusLog"].Single());

            // Without advanced mode in the settings file the command is refused with 15, not with
            // an option error.
            var off = sandbox.Run(CpSend("off.xml", Password));
            Assert.Equal(15, off.ExitCode); // AppLayerResult.OpeArgErrorNotSupported
            Assert.Contains("Please enable operation mode in settings file.", off.Output);

            var wrongPassword = sandbox.Run(CpSend("on.xml", "wrong"));
            Assert.Equal(100 + 4, wrongPassword.ExitCode); // CallbackResult.AuthError

            // Leaving out --solutionproviderid fails as an option error.
            var noProvider = sandbox.Run("cpsend", "--ip", Printer, "--file", "x.cpjl", "--networksettingpath", "on.xml", "--password", Password);
            Assert.Equal(InvalidOption, noProvider.ExitCode);
            Assert.Contains("Specify the solution provider id for --solutionproviderid.", noProvider.Output);
        }

        [Fact]
        public void CustomUiUnlocksOnlyWithTheLockPassword()
        {
            using var sandbox = new Sandbox();

            Assert.Equal(0, sandbox.Run("cuilock", "--ip", Printer, "--cuilockpassword", "Lock1", "--password", Password).ExitCode);
            Assert.True((bool)sandbox.Device(Printer)["CuiLocked"]);

            // A different lock password is rejected as an authentication error.
            var wrong = sandbox.Run("cuiunlock", "--ip", Printer, "--cuilockpassword", "Lock2", "--password", Password);
            Assert.Equal(100 + 4, wrong.ExitCode); // CallbackResult.AuthError

            // The original lock password unlocks, and the printer's CuiLocked flag goes back to
            // false.
            Assert.Equal(0, sandbox.Run("cuiunlock", "--ip", Printer, "--cuilockpassword", "Lock1", "--password", Password).ExitCode);
            Assert.False((bool)sandbox.Device(Printer)["CuiLocked"]);

            var noLockPassword = sandbox.Run("cuilock", "--ip", Printer, "--password", Password);
            Assert.Equal(InvalidOption, noLockPassword.ExitCode);
            Assert.Contains("for --cuilockpassword.", noLockPassword.Output);
        }

        [Fact]
        public void ListActiveFuncPrintsTheActivatedFunctionsOrThatThereAreNone()
        {
            using var sandbox = new Sandbox();

            // The second printer has functions activated, the first has none. Both cases exit with
            // 0.
            var some = sandbox.Run("listactivefunc", "--ip", "127.0.0.12");
            Assert.Equal(0, some.ExitCode);
            Assert.Contains("Secure Print", some.Output);

            var none = sandbox.Run("listactivefunc", "--ip", Printer);
            Assert.Equal(0, none.ExitCode);
            Assert.Contains("No functions were activated.", none.Output);
        }

        [Fact]
        public void ListFilterPrintsTheFiltersOrNotSupported()
        {
            using var sandbox = new Sandbox();

            var filters = sandbox.Run("listfilter", "--ip", Printer);
            Assert.Equal(0, filters.ExitCode);
            Assert.Contains("PJL: PJL filter A, PCL: No filter applied", filters.Output);

            // The second printer does not support filters, giving 107 (100 plus 7) as well as the
            // message.
            var unsupported = sandbox.Run("listfilter", "--ip", "127.0.0.12");
            Assert.Equal(100 + 7, unsupported.ExitCode); // CallbackResult.NotSupported
            Assert.Contains("Not supported", unsupported.Output);
        }

        [Fact]
        public void ActivateChecksThePasswordAndIsThenRefusedByTheLicenceServerAndWritesTheRefusal()
        {
            using var sandbox = new Sandbox();
            sandbox.Write("n.xml", AdvancedMode);
            // Builds the activate arguments, varying only the password.
            string[] Activate(string password) =>
                new[] { "activate", "--ip", Printer, "--password", password, "--licensecode", "CODE-1", "--activateresult", "res", "--networksettingpath", "n.xml" };

            // A wrong password fails with an authentication error before any licence result is
            // given.
            var wrong = sandbox.Run(Activate("WRONG"));
            Assert.Equal(100 + 4, wrong.ExitCode); // CallbackResult.AuthError
            Assert.Contains("Make sure you specified the correct password.", wrong.Output);

            var refused = sandbox.Run(Activate(Password));

            // 122 is 100 plus 22.
            Assert.Equal(100 + 22, refused.ExitCode); // CallbackResult.LicenseError
            Assert.Contains("LicenseError", refused.Output);
            // The result folder ends up holding exactly one file, which records both the licence
            // code and the error.
            var written = File.ReadAllText(Directory.GetFiles(sandbox.Path("res")).Single());
            Assert.Contains("CODE-1", written);
            Assert.Contains("LicenseError", written);
        }

        [Fact]
        public void ActivateNeedsItsOptionsAndAWritableResultFolder()
        {
            using var sandbox = new Sandbox();
            sandbox.Write("n.xml", AdvancedMode);
            // An empty ordinary file, so --activateresult below names a path that cannot be used
            // as a folder.
            sandbox.Write("file", "");
            // Password and licence code are both missing; the message checked names --licensecode.
            var missing = sandbox.Run("activate", "--ip", Printer, "--activateresult", "res", "--networksettingpath", "n.xml");
            Assert.Equal(InvalidOption, missing.ExitCode);
            Assert.Contains("for --licensecode.", missing.Output);

            var unwritable = sandbox.Run("activate", "--ip", Printer, "--password", Password, "--licensecode", "C", "--activateresult", "file",
                                         "--networksettingpath", "n.xml");
            // The unusable result path gives 115 (100 plus 15).
            Assert.Equal(100 + 15, unwritable.ExitCode); // CallbackResult.MopyLicense
            Assert.Contains("Result: Error", unwritable.Output);
        }
    }
}
