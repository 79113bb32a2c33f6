/*
 * Exports setting profiles of discovered devices to a file. Options are checked first. Then the
 * shared discovery configuration is reset and refilled from an optional sectioned target file.
 * Discovery keeps only the devices that match any listed MAC address or serial number, and it
 * counts node-name matches. The counts are logged, and entries that were not found go to
 * notfound_list.txt. Finally one profile per kept device is exported as a CSV file, or as a zip
 * when a profile password is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.PF.BusinessLogic.Discovery;
using Umbrella.PF.Control.Deploy;
using Umbrella.PF.Control.Deploy.Extensions;

namespace SettingCommand
{
    internal class ExportProfile
    {
        internal static int Execute(ExportProfileCommandOptions option)
        {
            // Each condition goes to Program.VerifyOptionsAndExitIfNotEnough in order, so the
            // output path is checked before the delimiter, and a null delimiter is accepted.
            new (Func<bool> Condition, string Message)[]
            {
                (()=>option.OutputFilePath!=null, "No output option set. Specify an output path using the --output option."),
                (()=>option.CsvDelimiter == null || CsvDelims.IsValidCsvDelimiter(option.CsvDelimiter), "The delimiter you specified for --csvdelim is not valid.")
            }.ToList().ForEach(e => { Program.VerifyOptionsAndExitIfNotEnough(e); });

            var configuration = Program.configuration;
            ConfigurationSectionDeviceTarget deviceTarget = configuration.SectionDeviceTarget;
            List<ConfigurationTargetIpRange> deviceTargetIpRanges = configuration.SectionDeviceTargetIpRanges;
            // This mutates the shared Program.configuration: USB and bragent are off and earlier
            // unicast, range and broadcast targets are cleared, so only the file's targets or the
            // limited broadcast address apply.
            deviceTarget.EnableBragent = deviceTarget.EnableUsb = false;
            deviceTarget.UnicastAddresses.Clear();
            deviceTargetIpRanges.Clear();
            deviceTarget.BroadcastAddresses.Clear();
            deviceTarget.BroadcastAddresses.Add("255.255.255.255");

            var nodeNamesOfSettings = new List<string>();
            var macAddressesOfSettings = new List<string>();
            var serialNumbersOfSettings = new List<string>();
            // Lines of the form "[name]" select a section, and blank lines are skipped. Lines that
            // come before any header or under an unknown header are ignored.
            if (option.FilePath != null)
            {
                using (StreamReader reader = new StreamReader(option.FilePath))
                {
                    string headerName = null;
                    while (!reader.EndOfStream)
                    {
                        var line = reader.ReadLine();
                        if (line.IsEmpty())
                        {
                            continue;
                        }
                        if (line.First() == '[')
                        {
                            // Takes the text after '[' up to the first ']', so "[ip]" gives "ip".
                            headerName = line.Substring(1).Split(']')[0];
                            continue;
                        }
                        switch (headerName)
                        {
                            case "ip":
                                if (line.Any(c => c == '-'))
                                {
                                    var strArray = line.Split('-');
                                    deviceTargetIpRanges.Add(new ConfigurationTargetIpRange() { Start = strArray[0], End = strArray[1] });
                                    continue;
                                }
                                deviceTarget.UnicastAddresses.Add(line);
                                continue;
                            case "nodename":
                                // A node name becomes a unicast target so discovery queries it,
                                // and it is also kept for the match count.
                                deviceTarget.UnicastAddresses.Add(line);
                                nodeNamesOfSettings.Add(line);
                                continue;
                            case "mac":
                                // "00-11-22-33-44-55" is stored as "00:11:22:33:44:55" and
                                // compared with MacAddress ignoring case.
                                macAddressesOfSettings.Add(line.Replace('-', ':'));
                                continue;
                            case "serial_number":
                                serialNumbersOfSettings.Add(line);
                                continue;
                        }
                    }
                }
            }

            // Broadcast is used only when the file gave no unicast address or range; mac and
            // serial_number sections add no targets, so they only filter broadcast results.
            var hasUnicastTargets = deviceTarget.UnicastAddresses.Any() || deviceTargetIpRanges.Any();
            deviceTarget.EnableUnicast = hasUnicastTargets;
            deviceTarget.EnableBroadcast = !hasUnicastTargets;

            var nodeNameMatchedCount = 0;
            var macAddressMatchedCount = 0;
            var serialNumberMatchedCount = 0;
            var discoveredDevices = new List<DeviceData>();
            using (var cts = new CancellationTokenSource())
            {
                Console.Write(Resources.DISCOVERING);
                // The callback runs once for each discovered device, and Wait blocks until
                // discovery ends, so the counters and the list are complete afterward.
                new Discovery().DiscoverDeviceAsync(deviceData =>
                {
                    if (!deviceData.IsValidForMdt())
                    {
                        return;
                    }
                    Console.Write(".");

                    // When either list has entries, a device must match at least one of them or it
                    // is dropped. A device matching both counts once in each counter, and with
                    // both lists empty every valid device is kept.
                    if (macAddressesOfSettings.Any() || serialNumbersOfSettings.Any())
                    {
                        var isMacAddressListed = macAddressesOfSettings.Any(macAddress => macAddress.Equals(deviceData.MacAddress, StringComparison.InvariantCultureIgnoreCase));
                        var isSerialNumberListed = serialNumbersOfSettings.Any(serialNumber => serialNumber.Equals(deviceData.Serial, StringComparison.InvariantCultureIgnoreCase));
                        if (!isMacAddressListed && !isSerialNumberListed)
                        {
                            return;
                        }
                        macAddressMatchedCount += isMacAddressListed ? 1 : 0;
                        serialNumberMatchedCount += isSerialNumberListed ? 1 : 0;
                    }

                    // Node names only add to the count here; they never exclude a device.
                    if (nodeNamesOfSettings.Any(nodeName => nodeName.Equals(deviceData.NodeName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        nodeNameMatchedCount++;
                    }

                    discoveredDevices.Add(deviceData);
                }, configuration, cts.Token).Wait();
                Console.WriteLine("");
            }

            var log = Program.logger;
            log.WriteLine(discoveredDevices.Count + " devices have been discovered.");
            // A line is logged only when there are fewer matches than entries, e.g. 3 node names
            // with 2 matches gives "2 devices discovered using 3 node names.".
            if (nodeNameMatchedCount < nodeNamesOfSettings.Count)
            {
                log.WriteLine(nodeNameMatchedCount + " devices discovered using " + nodeNamesOfSettings.Count + " node names.");
            }
            if (macAddressMatchedCount < macAddressesOfSettings.Count)
            {
                log.WriteLine(macAddressMatchedCount + " devices discovered filtered using " + macAddressesOfSettings.Count + " mac addresses.");
            }
            if (serialNumberMatchedCount < serialNumbersOfSettings.Count)
            {
                log.WriteLine(serialNumberMatchedCount + " devices discovered filtered using " + serialNumbersOfSettings.Count + " serial numbers.");
            }

            // These are deferred queries, so each later Any or ForEach evaluates them again
            // against discoveredDevices.
            var nodeNamesNotFound = nodeNamesOfSettings.Where(s => !discoveredDevices.Any(d => s.Equals(d.NodeName, StringComparison.InvariantCultureIgnoreCase)));
            var macAddressesNotFound = macAddressesOfSettings.Where(s => !discoveredDevices.Any(d => s.Equals(d.MacAddress, StringComparison.InvariantCultureIgnoreCase)));
            var serialNumbersNotFound = serialNumbersOfSettings.Where(s => !discoveredDevices.Any(d => s.Equals(d.Serial, StringComparison.InvariantCultureIgnoreCase)));

            // The output folder is prepared before both notfound_list.txt and the exported profile
            // file are written into it.
            Util.MakeSureFolderPath(option.OutputFilePath);

            if (nodeNamesNotFound.Any() || macAddressesNotFound.Any() || serialNumbersNotFound.Any())
            {
                // Placed beside the output file, using the same section headers as the input file,
                // with MAC addresses in colon form.
                var notFoundListPath = Path.Combine(Path.GetDirectoryName(option.OutputFilePath), "notfound_list.txt");
                using (StreamWriter sw = new StreamWriter(notFoundListPath))
                {
                    if (nodeNamesNotFound.Any())
                    {
                        sw.WriteLine("[nodename]");
                        nodeNamesNotFound.ForEach(nodename => sw.WriteLine(nodename));
                    }
                    if (macAddressesNotFound.Any())
                    {
                        sw.WriteLine("[mac]");
                        macAddressesNotFound.ForEach(macAddress => sw.WriteLine(macAddress));
                    }
                    if (serialNumbersNotFound.Any())
                    {
                        sw.WriteLine("[serial_number]");
                        serialNumbersNotFound.ForEach(serialNumber => sw.WriteLine(serialNumber));
                    }
                }
                log.WriteLine(Path.GetFullPath(notFoundListPath));
            }

            // Each kept device yields one profile combining its device information with its
            // setting profile.
            var profiles = discoveredDevices.Select(deviceData => new SettingProfile()
            {
                DeviceInformation = deviceData.ToDeviceProfile(),
                Profile = new DeviceSettingProfile(deviceData),
            }).ToList();

            // The extension is replaced, e.g. "out/devices.txt" becomes "out/devices.csv" without
            // a password, or "out/devices.zip" with one.
            string outputPath =
                Path.Combine(Path.GetDirectoryName(option.OutputFilePath), Path.GetFileNameWithoutExtension(option.OutputFilePath)
                    + (option.ProfilePassword == null ? ".csv" : ".zip"));
            // The --csvdelim value is converted to the export delimiter, and Wait blocks until the
            // file is written before Success is returned.
            Deploy.ExportSettingProfiles(profiles, outputPath, configuration.SectionOperationMode, option.ProfilePassword, CsvDelims.ConvertSubOptionValueToCsvDelimiter(option.CsvDelimiter)).Wait();
            return ExitCode.Success;
        }
    }
}
