/*
 * Runs the certificate-management command from start to finish and returns a process exit code.
 * Execute checks the required options, rewrites the shared discovery settings from an optional
 * target file, discovers devices and filters them by MAC or serial, then lists certificate
 * information for the devices that support it. Unless list-only mode is set, it passes the devices
 * whose listing succeeded to deployment. It then writes every outcome to a CSV file and can email
 * that file. _parserResult is the only state the class keeps: Execute sets it first, and Usage
 * reads it when an option check fails.
 */
using CommandLine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Deployment;
using Umbrella.Common.Log;
using Umbrella.PF.BusinessLogic.CertificationInfo;
using Umbrella.PF.BusinessLogic.Deploy;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.PF.BusinessLogic.Discovery;
using Umbrella.PF.BusinessLogic.Mail;
using Umbrella.PF.Control.Deploy.Extensions;


namespace SettingCommand
{
    class ManageCertificate
    {
        /// <summary>
        /// Usage reads this to build help text, so Execute must assign it before any option check
        /// runs.
        /// </summary>
        static ParserResult<object> _parserResult;

        internal static int Execute(ManageCertificateCommandOptions manageCertificateCommandOptions, ParserResult<object> parserResult)
        {
            Program.logger.WriteLine("State: Start");
            _parserResult = parserResult;
            // The checks run in array order. The first one that fails prints its message and
            // usage, then ends the process, so later checks never run and Execute does not return.
            new[] {
                    (verifyFunc: new Func<bool>(manageCertificateCommandOptions.IsSpecifyingResultFilePath), errMsg: "You must specify a result file by --result."),
                    (verifyFunc: new Func<bool>(manageCertificateCommandOptions.IsSpecifyingPassword), errMsg: "You must specify a password by --password."),
                    (verifyFunc: new Func<bool>(manageCertificateCommandOptions.IsSpecifyingPeriod), errMsg: "You must specify a period by --period."),
                    (verifyFunc: new Func<bool>(manageCertificateCommandOptions.IsSpecifyingListOnlyOrInputDir), errMsg: "You must specify either --inputdir or --listonly."),
                }.ToList().ForEach(VerifyOptionsAndExitIfNotEnough);
            var configuration = Program.configuration;
            var sectionDeviceTarget = configuration.SectionDeviceTarget;
            var sectionDeviceTargetIpRanges = configuration.SectionDeviceTargetIpRanges;
            // These changes are made in place on the shared Program.configuration, which is later
            // passed to discovery, listing, deployment and SMTP setup. USB and Bragent are
            // switched off, unicast addresses and ranges are emptied, and broadcast is reset to
            // the single limited broadcast address.
            sectionDeviceTarget.EnableBragent = sectionDeviceTarget.EnableUsb = false;
            sectionDeviceTarget.UnicastAddresses.Clear();
            sectionDeviceTargetIpRanges.Clear();
            sectionDeviceTarget.BroadcastAddresses.Clear();
            sectionDeviceTarget.BroadcastAddresses.Add("255.255.255.255");
            var nodeNamesOfSettings = new List<string>();
            var macAddressesOfSettings = new List<string>();
            var serialNumbersOfSettings = new List<string>();
            // In the target file, a bracketed header line selects how the following lines are
            // read. Lines before any header, or under an unknown header, fall through the switch
            // with no matching case and are ignored.
            if (manageCertificateCommandOptions.FilePath != null)
            {
                using (var reader = new System.IO.StreamReader(manageCertificateCommandOptions.FilePath))
                {
                    string addressType = null;
                    while (!reader.EndOfStream)
                    {
                        var line = reader.ReadLine();
                        if (line != null && line.IsEmpty())
                            continue;
                        if (line != null && line.First() == '[')
                        {
                            // The header name is the text between the first character and the
                            // first ']'. For example, "[mac] list" gives "mac", and a header
                            // missing its closing bracket, such as "[ip", still gives "ip".
                            addressType = line.Substring(1).Split(']')[0];
                            continue;
                        }
                        switch (addressType)
                        {
                            case "ip":
                                {
                                    if (line != null && line.Any(c => c == '-'))
                                    {
                                        var addr = line.Split('-');
                                        sectionDeviceTargetIpRanges.Add(new ConfigurationTargetIpRange { Start = addr[0], End = addr[1] });
                                    }
                                    else
                                    {
                                        sectionDeviceTarget.UnicastAddresses.Add(line);
                                    }
                                    break;
                                }
                            case "nodename":
                                {
                                    // Node names become unicast targets, so discovery queries them
                                    // directly.
                                    sectionDeviceTarget.UnicastAddresses.Add(line);
                                    nodeNamesOfSettings.Add(line);
                                    break;
                                }
                            case "mac":
                                {
                                    // Hyphens are turned into colons, so "00-11-22-33-44-55"
                                    // becomes "00:11:22:33:44:55" before the case-insensitive
                                    // match below. MAC and serial entries add no discovery
                                    // targets; they only filter the results.
                                    if (line != null)
                                        macAddressesOfSettings.Add(line.Replace('-', ':'));
                                    break;
                                }
                            case "serial_number":
                                {
                                    serialNumbersOfSettings.Add(line);
                                    break;
                                }
                        }
                    }
                }
            }
            // Unicast is used only when the file supplied an address, node name or range.
            // Otherwise discovery broadcasts, which includes the case of no file or a file with
            // only mac or serial sections.
            sectionDeviceTarget.EnableUnicast = sectionDeviceTarget.UnicastAddresses.Any() || sectionDeviceTargetIpRanges.Any();
            sectionDeviceTarget.EnableBroadcast = !sectionDeviceTarget.EnableUnicast;
            var discoveredDevices = new List<DeviceData>();
            using (var cts = new CancellationTokenSource())
            {
                Console.Write(Resources.DISCOVERING);
                var discovery = new Discovery();
                // The callback runs once per discovered device, and Wait blocks until discovery
                // finishes; the token is never cancelled here. Devices that fail IsValidForMdt are
                // skipped without output, and each kept candidate prints one progress dot.
                discovery.DiscoverDeviceAsync(
                    deviceData =>
                    {
                        if (!deviceData.IsValidForMdt())
                            return;

                        Console.Write(".");

                        // Filtering applies only when a MAC or serial list is non-empty. A device
                        // is kept if it matches either list, ignoring case; with both lists empty,
                        // every valid device is kept.
                        if (macAddressesOfSettings.Any() || serialNumbersOfSettings.Any())
                        {
                            var found = macAddressesOfSettings.Any(macAddress => macAddress.Equals(deviceData.MacAddress, StringComparison.InvariantCultureIgnoreCase));
                            found = found || serialNumbersOfSettings.Any(serialNumber => serialNumber.Equals(deviceData.Serial, StringComparison.InvariantCultureIgnoreCase));
                            if (!found)
                                return;
                        }

                        discoveredDevices.Add(deviceData);
                    },
                    configuration, cts.Token).Wait();
                Console.WriteLine(string.Empty);
            }

            // This count still includes devices that are removed next as unsupported.
            Logger.Inform(Umbrella.Common.Data.Log.LogCategory.General, discoveredDevices.Count + " devices have been discovered.");
            Console.WriteLine(discoveredDevices.Count + " devices have been discovered.");

            // Devices whose CertificationInfo capability is not On are taken out before listing.
            // ToList copies them first, so removing them from discoveredDevices inside the loop is
            // allowed, and the copy is kept so these devices appear later as "Not supported" rows.
            var unsupportedDevices = discoveredDevices.Where(discoveredDevice => discoveredDevice.PhoenixCapability.CertificationInfo != Umbrella.Common.Data.Phoenix.PhoenixCapability.CapabilityStatus.On).ToList();
            foreach (var unsupported in unsupportedDevices)
            {
                discoveredDevices.Remove(unsupported);
            }
            // Blocks on the listing task, and its per-device results drive both branches below.
            var listCertInfoResult = ListCertInfoManager.ListCertInfoAsync(configuration, discoveredDevices, manageCertificateCommandOptions.Password, manageCertificateCommandOptions.Period).Result;

            var manageCertCallbackResults = new List<ManageCertCallbackResult>();

            if (manageCertificateCommandOptions.ListOnly)
            {
                // In list-only mode the listing results are the final output and nothing is
                // deployed.
                manageCertCallbackResults.AddRange(listCertInfoResult);
            }
            else
            {
                // Only results with SUCCESS go to deployment, together with the full device list
                // and options. The progress callback ignores updates, and deployment is skipped
                // when no listing succeeded.
                var resultNotFailed = listCertInfoResult.Where(
                    manageCertCallbackResult => manageCertCallbackResult.Result == CallbackResult.SUCCESS).ToList();
                if (resultNotFailed.Count != 0)
                {
                    var manageCertCallbackResultsWithSuccess = new Deploy().ManageCertificateAsync(
                        (callbackResult) => { },
                        discoveredDevices,
                        manageCertificateCommandOptions,
                        configuration, resultNotFailed).Result;
                    manageCertCallbackResults.AddRange(manageCertCallbackResultsWithSuccess);
                }

                // The predicate has a side effect: as AddRange enumerates it, each failed listing
                // is logged and printed. Failed results are added after the deployment results, so
                // they come later in the CSV.
                manageCertCallbackResults.AddRange(listCertInfoResult.Where(
                    manageCertCallbackResult =>
                    {
                        if (manageCertCallbackResult.Result != CallbackResult.SUCCESS)
                        {
                            Logger.Inform(Umbrella.Common.Data.Log.LogCategory.Deploy,
                                "The device " + manageCertCallbackResult.DeviceData.Ip + ": " +
                                McommonProfile.ConvertResultToMessage(manageCertCallbackResult.Result));
                            Console.WriteLine("    The device " + manageCertCallbackResult.DeviceData.Ip + ": " +
                                              McommonProfile.ConvertResultToMessage(manageCertCallbackResult.Result));
                            return true;
                        }

                        return false;
                    }));
            }

            // The folder for the result path has to exist before WriteCsv runs.
            Util.MakeSureFolderPath(manageCertificateCommandOptions.ResultFilePath);

            string[] csvHeaders = { "IpAddress", "NodeName", "CommonName", "ActionNeeded", "CurrentExpiryDate", "NewExpiryDate" };
            var resultsToWriteCsv = new List<ManageCertResultForCsv>();
            // A failed result yields one row made from IP, node name and the converted result
            // message. A successful one yields a row per CertInfoToDeployList entry, so a device
            // can produce several rows, or none if the list is empty.
            foreach (var manageCertCallbackResult in manageCertCallbackResults)
            {
                if (manageCertCallbackResult.Result != CallbackResult.SUCCESS)
                {
                    resultsToWriteCsv.Add(new ManageCertResultForCsv(manageCertCallbackResult.DeviceData.Ip,
                        manageCertCallbackResult.DeviceData.NodeName,
                        McommonProfile.ConvertResultToMessage(manageCertCallbackResult.Result)));
                }
                else
                {
                    resultsToWriteCsv.AddRange(manageCertCallbackResult.CertInfoToDeployList.Select(
                        certInfoToDeploy => new ManageCertResultForCsv(certInfoToDeploy)));
                }
            }
            // Rows for unsupported devices are added last. They are logged and printed here as
            // AddRange enumerates the Select.
            resultsToWriteCsv.AddRange(unsupportedDevices.Select(unsupportedDevice =>
            {
                Logger.Inform(Umbrella.Common.Data.Log.LogCategory.Deploy, "The device " + unsupportedDevice.Ip + ": Not supported");
                Console.WriteLine("    The device " + unsupportedDevice.Ip + ": Not supported");
                return new ManageCertResultForCsv(unsupportedDevice.Ip, unsupportedDevice.NodeName, "Not supported");
            }));
            Console.WriteLine(string.Empty);
            Console.WriteLine(Resources.WRITING_RESULT_FILE);
            try
            {
                // The delimiter option is converted before writing. Any exception is reported
                // using the inner exception's message when there is one, and the method returns
                // FAILURE with no email sent.
                ListCertInfoManager.WriteCsv(manageCertificateCommandOptions.ResultFilePath, resultsToWriteCsv, csvHeaders,
                    CsvDelims.ConvertSubOptionValueToCsvDelimiter(manageCertificateCommandOptions.CsvDelimiter));
            }
            catch (Exception err)
            {
                Logger.Error(Umbrella.Common.Data.Log.LogCategory.Deploy, err.InnerException != null ? err.InnerException.Message : err.Message);
                Console.WriteLine(err.InnerException != null ? err.InnerException.Message : err.Message);
                Program.logger.WriteLine("State: Error");
                Program.logger.WriteLine("Result: Done");
                return ExitCode.ToExitCode(CallbackResult.FAILURE);
            }

            if (manageCertificateCommandOptions.EmailResult)
            {

                Console.WriteLine(Resources.SENDING_EMAIL);
                // needSend becomes true if any row's ActionNeeded lacks "No action needed.". The
                // title gets the suffix when every row contains it, and also when there are no
                // rows at all, because the loop never runs.
                bool needSend = false;

                foreach (var resultsToWrite in resultsToWriteCsv.Where(resultToWriteCsv => !resultToWriteCsv.ActionNeeded.Contains("No action needed.")))
                {
                    needSend = true;
                }
                if (!needSend)
                {
                    manageCertificateCommandOptions.EmailTitle += " (No action needed.)";
                }

                string fileName;
                string fileContents;
                try
                {
                    // The email attaches the written file again: the attachment name is the file
                    // name without its directory, and the body comes from the file text. Any read
                    // error returns FAILURE_FILE_NOT_FOUND, whatever the actual exception was.
                    var fileinfo = new System.IO.FileInfo(manageCertificateCommandOptions.ResultFilePath);
                    fileName = fileinfo.Name;
                    fileContents = System.IO.File.ReadAllText(manageCertificateCommandOptions.ResultFilePath);
                }
                catch (Exception err)
                {
                    Logger.Error(Umbrella.Common.Data.Log.LogCategory.Deploy, err.Message);
                    Program.logger.WriteLine("State: Error email");
                    Program.logger.WriteLine("Result: Done");
                    return ExitCode.ToExitCode(CallbackResult.FAILURE_FILE_NOT_FOUND);
                }

                var errorToAddrs = new List<string>();
                foreach (var emailTo in manageCertificateCommandOptions.EmailTo)
                {
                    // The SMTP settings are rebuilt for each recipient. Any Auth value other than
                    // Login maps to LoginLegacy, and any Ssl value other than Default or StartTLS
                    // maps to TLS.
                    var smtpConfig = new SmtpConfig
                    {
                        ServerName = configuration.SectionSmtpSettings.ServerName,
                        ServerPort = configuration.SectionSmtpSettings.ServerPort,
                        AuthUsername = configuration.SectionSmtpSettings.AuthUsername,
                        AuthPassword = configuration.SectionSmtpSettings.AuthPassword,
                        Auth = configuration.SectionSmtpSettings.Auth == SmtpSettingAuth.Login ? SmtpConfig.SettingAuth.Login : SmtpConfig.SettingAuth.LoginLegacy,
                        Ssl = configuration.SectionSmtpSettings.Ssl == SmtpSettingSsl.Default ? SmtpConfig.SettingSsl.Default
                                                                     : configuration.SectionSmtpSettings.Ssl == SmtpSettingSsl.StartTLS ? SmtpConfig.SettingSsl.StartTLS : SmtpConfig.SettingSsl.TLS,
                        SslVerifyCertificate = configuration.SectionSmtpSettings.SslVerifyCertificate
                    };

                    // Each recipient gets a separate send that blocks until it completes.
                    // Addresses whose send does not return SUCCESS are collected.
                    var sendResult = SendEmail.Send(manageCertificateCommandOptions.EmailTitle, string.Empty,
                        manageCertificateCommandOptions.EmailFrom, emailTo,
                        Umbrella.PF.Protocol.Smtp.SmtpWrapper.BrSmtpEncoding.UTF8, smtpConfig, fileName, 30, fileContents).Result;
                    if (sendResult.Result != CallbackResult.SUCCESS)
                        errorToAddrs.Add(emailTo);
                }
                // A failed recipient is only written to the state log, and the exit code below is
                // SUCCESS either way.
                if (!errorToAddrs.Any())
                {
                    Console.WriteLine(string.Empty);
                    Program.logger.WriteLine("State: Done");
                }
                else
                {
                    foreach (var errorToAddr in errorToAddrs)
                    {
                        Program.logger.WriteLine("State: Error email to " + errorToAddr);
                    }
                }

                Program.logger.WriteLine("Result: Done");
                return ExitCode.ToExitCode(CallbackResult.SUCCESS);
            }

            // This path is reached only when emailing was not requested and the CSV was written.
            Console.WriteLine(string.Empty);
            Program.logger.WriteLine("State: Done");
            Program.logger.WriteLine("Result: Done");
            return ExitCode.ToExitCode(CallbackResult.SUCCESS);
        }

        /// <summary>
        /// Builds help text from the stored parser result using CommandLineParser's AutoBuild,
        /// passing handlers that return their input unchanged, no verb index, and a display width
        /// of 80.
        /// </summary>
        static string Usage
        {
            get
            {
                return CommandLine.Text.HelpText.AutoBuild(
                    _parserResult, h => h, e => e, false, 80);
            }
        }

        /// <summary>
        /// Does nothing when the check passes. Otherwise it prints the message between two hyphen
        /// lines of the same length, then prints usage and exits the process with the
        /// CommandLineOptionsNeeded code. For example, the 42-character password message is framed
        /// by lines of 42 hyphens.
        /// </summary>
        internal static void VerifyOptionsAndExitIfNotEnough((Func<bool> verifyFunc, string errMsg) verifyFuncAndErrMsgPair)
        {
            if (verifyFuncAndErrMsgPair.verifyFunc())
                return;
            var errHyphens = new string('-', verifyFuncAndErrMsgPair.errMsg.Length);
            Console.WriteLine(errHyphens);
            Console.WriteLine(verifyFuncAndErrMsgPair.errMsg);
            Console.WriteLine(errHyphens);
            Console.WriteLine(Usage);
            Environment.Exit(ExitCode.ToExitCode(AppLayerResult.CommandLineOptionsNeeded));
        }
    }
}
