/*
 * End-to-end tests of the exportprofile and managecertificate commands. Each test runs the command
 * line in its own Sandbox, which is disposed when the test ends, and then checks the exit code,
 * the console output and the CSV, zip or e-mail the command produced. Printer state is read back
 * as JSON through Device and seeded through ChangeDevice. Certificate tests first give the first
 * printer known certificates with SetCertificates and compare expiries, formatted by Date, against
 * the result file. The e-mail tests start a local SMTP server on a port taken from FreePort and
 * point the command at it through the XML file that NetworkSetting writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ICSharpCode.SharpZipLib.Zip;
using netDumbster.smtp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SettingCommand.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// Twelve columns in the order exportprofile writes them. Discovery fills only the first
        /// six, so each discovered row ends with six empty fields, as Row1 and Row2 show.
        /// </summary>
        private const string ProfileHeader = "IpAddress;NodeName;SerialNumber;MacAddress;ModelName;MachineId;Password;FilePath;EdpkPassword;NewPassword;CuiLockPassword;ProfileDir";

        /// <summary>
        /// The first printer's row as discovery reports it. ProfileTests fills its empty Password
        /// and FilePath fields so that an exported file can be reused as a profile.
        /// </summary>
        private const string Row1 = "127.0.0.11;BRN000001;E00000001;00:80:77:00:00:01;MFC-L8900CDW;machine-0001;;;;;;";

        private const string Row2 = "127.0.0.12;BRN000002;E00000002;00:80:77:00:00:02;HL-L6400DW;machine-0002;;;;;;";

        /// <summary>
        /// Header of the managecertificate result file. NewExpiryDate stays empty unless a
        /// certificate was replaced from the input folder.
        /// </summary>
        private const string CertHeader = "IpAddress;NodeName;CommonName;ActionNeeded;CurrentExpiryDate;NewExpiryDate";

        /// <summary>
        /// With no list file, the export holds both sandbox printers.
        /// </summary>
        [Fact]
        public void ExportProfileWritesARowForEveryPrinterTheBroadcastReaches()
        {
            using var sandbox = new Sandbox();
            // A semicolon delimiter lets the file be compared line by line with the constants.
            var run = sandbox.Run("exportprofile", "--output", "out/p.csv", "--csvdelim", "semicolon");
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("2 devices have been discovered.", run.Output);
            // The comparison depends on order: the header comes first, then the two rows in the
            // order of their addresses.
            Assert.Equal(new[] { ProfileHeader, Row1, Row2 }, File.ReadAllLines(sandbox.Path("out/p.csv")));
        }

        [Fact]
        public void ExportProfileWithAListFileTakesOnlyTheListedPrintersAndNamesTheMissingOnes()
        {
            using var sandbox = new Sandbox();
            // The range covers two addresses, but only the first printer answers. An address in
            // the range that nothing answers is not reported, while the unmatched node name is.
            sandbox.Write("a.txt", "[ip]\n127.0.0.10-127.0.0.11\n\n[nodename]\nBRN999999\n");
            Assert.Equal(0, sandbox.Run("exportprofile", "--file", "a.txt", "--output", "a/p.csv", "--csvdelim", "semicolon").ExitCode);
            Assert.Equal(new[] { ProfileHeader, Row1 }, File.ReadAllLines(sandbox.Path("a/p.csv")));
            // The not-found list is written to the folder of the --output path, one section header
            // and its unmatched entries.
            Assert.Equal(new[] { "[nodename]", "BRN999999" }, File.ReadAllLines(sandbox.Path("a/notfound_list.txt")));

            // Both reached by IP address and node name, then narrowed to the listed MAC address or serial number.
            sandbox.Write("b.txt", "[ip]\n127.0.0.12\n[nodename]\nBRN000001\n[mac]\n00-80-77-00-00-01\n[serial_number]\nE99\n");
            // The listed MAC is written with dashes and still matches the colon form in Row1. The
            // serial number matches no printer, so it is reported even though other entries
            // matched.
            Assert.Equal(0, sandbox.Run("exportprofile", "--file", "b.txt", "--output", "b/p.csv", "--csvdelim", "semicolon").ExitCode);
            Assert.Equal(new[] { ProfileHeader, Row1 }, File.ReadAllLines(sandbox.Path("b/p.csv")));
            Assert.Equal(new[] { "[serial_number]", "E99" }, File.ReadAllLines(sandbox.Path("b/notfound_list.txt")));
        }

        [Fact]
        public void ExportProfileWithAProfilePasswordWritesAZipUnderIt()
        {
            using var sandbox = new Sandbox();
            // Under --profilepassword the CSV path is not created; the output goes to a zip with
            // the same base name.
            Assert.Equal(0, sandbox.Run("exportprofile", "--output", "p.csv", "--csvdelim", "semicolon", "--profilepassword", "Z").ExitCode);
            Assert.False(File.Exists(sandbox.Path("p.csv")));

            // The zip opens only with the password given to the command, and it must hold exactly
            // one entry.
            using var zip = new ZipFile(sandbox.Path("p.zip")) { Password = "Z" };
            using var reader = new StreamReader(zip.GetInputStream(zip.Cast<ZipEntry>().Single()));
            // The trailing empty string makes the expected text end with Environment.NewLine after
            // the last row.
            Assert.Equal(string.Join(Environment.NewLine, ProfileHeader, Row1, Row2, ""), reader.ReadToEnd());
        }

        [Fact]
        public void MissingOrBadOptionsPrintTheirMessages()
        {
            using var sandbox = new Sandbox();
            // Each case pairs an argument list with the message it must print. Every case ends
            // with exit code 1.
            new[]
            {
                (new[] { "exportprofile" }, "No output option set. Specify an output path using the --output option."),
                (new[] { "managecertificate", "--password", "P", "--period", "30", "--listonly" }, "You must specify a result file by --result.")
            }.ToList().ForEach(c =>
            {
                var run = sandbox.Run(c.Item1);
                Assert.Equal(1, run.ExitCode); // AppLayerResult.InvalidOptionParsed
                Assert.Contains(c.Item2, run.Output);
            });
        }

        [Fact]
        public void ManageCertificateListOnlyWritesEachCertificateWithItsAction()
        {
            using var sandbox = new Sandbox();
            // SetCertificates returns expiries in argument order, so element 0 is the 10-day
            // certificate. With a 30-day period, 10 days falls inside it (renewal needed) and 100
            // days does not (no action).
            var soon = SetCertificates(sandbox, ("soon", 10), ("later", 100))[0];
            // --listonly replaces nothing, so the NewExpiryDate fields below stay empty.
            var run = sandbox.Run("managecertificate", "--listonly", "--password", "Initpass01", "--period", "30", "--result", "r/c.csv",
                                  "--csvdelim", "semicolon");
            Assert.Equal(0, run.ExitCode);
            // The second printer reports no certificate support. It still gets a row, with empty
            // common name and dates.
            Assert.Contains("The device 127.0.0.12: Not supported", run.Output);
            var lines = File.ReadAllLines(sandbox.Path("r/c.csv"));
            Assert.Equal(CertHeader, lines[0]);
            Assert.Equal($"127.0.0.11;BRN000001;soon;Renewal needed.;{Date(soon)};", lines[1]);
            Assert.StartsWith("127.0.0.11;BRN000001;later;No action needed.;", lines[2]);
            Assert.Equal("127.0.0.12;BRN000002;;Not supported;;", lines[3]);

            // A wrong password is the error of that printer's row, and is printed where certificates are to be renewed.
            run = sandbox.Run("managecertificate", "--inputdir", "certs", "--password", "wrong", "--period", "30", "--result", "c.csv",
                              "--csvdelim", "semicolon");
            // A printer that fails does not change the exit code of the whole run.
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("The device 127.0.0.11: Make sure you specified the correct password.", run.Output);
            Assert.Contains("127.0.0.11;BRN000001;;Make sure you specified the correct password.;;", File.ReadAllLines(sandbox.Path("c.csv")));
        }

        /// <summary>
        /// Only the certificate inside the period is replaced, by the PEM file named after its
        /// common name.
        /// </summary>
        [Fact]
        public void ManageCertificateReplacesTheCertificatesThatNeedActionFromTheInputDir()
        {
            using var sandbox = new Sandbox();
            var current = SetCertificates(sandbox, ("renew", 10), ("later", 100));
            // The 400-day file gives a new expiry well past the period, and its NotAfter is the
            // value the result row must show.
            var renewed = WriteCertificate(sandbox.Path("certs/renew.pem"), "renew", 400);
            var run = sandbox.Run("managecertificate", "--inputdir", "certs", "--password", "Initpass01", "--period", "30", "--result", "c.csv",
                                  "--csvdelim", "semicolon");
            Assert.Equal(0, run.ExitCode);

            var lines = File.ReadAllLines(sandbox.Path("c.csv"));
            // The renewed row carries both the old expiry and the expiry of the file that replaced
            // it.
            Assert.Equal($"127.0.0.11;BRN000001;renew;Renewal needed.;{Date(current[0])};{Date(renewed)}", lines[1]);
            Assert.EndsWith($"later;No action needed.;{Date(current[1])};", lines[2]);

            // Reading the printer back shows the replaced certificate in its original position and
            // the other one untouched.
            var expiries = sandbox.Device("127.0.0.11")["Certificates"].Select(c => Date((DateTime)c["Expiry"])).ToArray();
            Assert.Equal(new[] { Date(renewed), Date(current[1]) }, expiries);
        }

        /// <summary>
        /// One mail goes to each address in the comma-separated --emailto list, with the result
        /// file attached.
        /// </summary>
        [Fact]
        public void EmailResultMailsTheResultFileToEachAddress()
        {
            using var sandbox = new Sandbox();
            SetCertificates(sandbox, ("later", 100));
            // The list narrows the run to the first printer, whose only certificate expires in 100
            // days.
            sandbox.Write("list.txt", "[ip]\n127.0.0.11\n");
            var port = FreePort();
            using var server = SimpleSmtpServer.Start(port);
            var network = NetworkSetting(sandbox, port);
            // Splitting on '\n' leaves '\r' on Windows line ends, which the Trim in the next check
            // removes.
            string[] Run(string period) =>
                sandbox.Run("managecertificate", "--file", "list.txt", "--listonly", "--password", "Initpass01", "--period", period,
                            "--result", "c.csv", "--networksettingpath", network,
                            "--emailresult", "--emailto", "a@x.org,c@x.org", "--emailfrom", "b@x.org", "--emailtitle", "T").Output.Split('\n');

            Assert.Contains("State: Done", Run("30").Select(l => l.Trim()));
            Assert.Equal(2, server.ReceivedEmailCount);
            // Each mail has a single recipient, so the comma list becomes two separate messages.
            Assert.Equal(new[] { "a@x.org", "c@x.org" }, server.ReceivedEmail.Select(m => m.ToAddresses.Single().Address).OrderBy(a => a));
            // With period 30 the 100-day certificate needs no action, and the title gets that
            // state appended in brackets.
            Assert.All(server.ReceivedEmail, m => Assert.Equal("T (No action needed.)", m.Headers["Subject"]));
            // The attachment is found by a header naming the result file. Its body must equal the
            // file on disk, apart from surrounding whitespace.
            var attachment = server.ReceivedEmail[0].MessageParts.Single(p => p.HeaderData.Contains("c.csv"));
            Assert.Equal(File.ReadAllText(sandbox.Path("c.csv")).Trim(), attachment.BodyData.Trim());

            server.ClearReceivedEmail();
            // With period 200 the 100-day certificate falls inside the period, and the subject is
            // then the title alone.
            Run("200");
            Assert.Equal(2, server.ReceivedEmailCount);
            Assert.All(server.ReceivedEmail, m => Assert.Equal("T", m.Headers["Subject"]));
        }

        [Fact]
        public void EmailResultToARefusingServerPrintsTheAddressThatFailed()
        {
            using var sandbox = new Sandbox();
            // FreePort releases its port before returning, and nothing is started on it here, so
            // the SMTP connection is refused.
            var run = sandbox.Run("managecertificate", "--listonly", "--password", "Initpass01", "--period", "30", "--result", "c.csv",
                                  "--networksettingpath", NetworkSetting(sandbox, FreePort()),
                                  "--emailresult", "--emailto", "a@x", "--emailfrom", "b@x", "--emailtitle", "T");
            // A failed mail still ends with exit code 0 and leaves the result file written.
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("State: Error email to a@x", run.Output);
            Assert.True(File.Exists(sandbox.Path("c.csv")));
        }

        /// <summary>
        /// Formats to whole seconds, the form in which the result file and these tests compare
        /// expiry dates.
        /// </summary>
        private static string Date(DateTime date) => date.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// Gives the first printer certificates expiring the given days from now; returns their expiries.
        /// </summary>
        private static DateTime[] SetCertificates(Sandbox sandbox, params (string CommonName, int Days)[] certificates)
        {
            var now = DateTime.Now;
            // Dropping the sub-second ticks makes the returned values equal what is parsed back
            // from the "s" strings, which carry no fraction. For example, 7,000,000 ticks past a
            // whole second are removed.
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            // This replaces the whole Certificates array of the first printer; the second printer
            // is left unchanged.
            sandbox.ChangeDevice("127.0.0.11", d => d["Certificates"] = new JArray(certificates.Select(c => new JObject
            {
                ["CommonName"] = c.CommonName,
                ["Expiry"] = now.AddDays(c.Days).ToString("s")
            })));
            // All expiries share the same truncated now, so they differ only by their day counts.
            return certificates.Select(c => now.AddDays(c.Days)).ToArray();
        }

        /// <summary>
        /// Writes a self-signed ECDSA certificate, valid from a day ago until the given number of
        /// days from now, as PEM. It returns NotAfter, which the tests compare with the result file
        /// and the printer's stored expiry.
        /// </summary>
        private static DateTime WriteCertificate(string path, string commonName, int days)
        {
            using var key = ECDsa.Create();
            using var certificate = new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256)
               .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(days));
            // Creates the folder, so the first certificate written into a new input folder does
            // not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, certificate.ExportCertificatePem());
            return certificate.NotAfter;
        }

        /// <summary>
        /// Points SMTP at the loopback address on the given port. The value Write returns is passed
        /// on as --networksettingpath.
        /// </summary>
        private static string NetworkSetting(Sandbox sandbox, int port) =>
            sandbox.Write("network.xml", "<NetworkSetting><SmtpSettings><ServerName>127.0.0.1</ServerName>"
                                         + $"<ServerPort>{port}</ServerPort></SmtpSettings></NetworkSetting>");

        private static int FreePort()
        {
            // Port 0 makes the operating system choose a free port. The listener is stopped so the
            // SMTP server, or nothing at all, can take the port next.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
