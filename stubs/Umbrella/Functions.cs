// Replaces the maker's Umbrella library: sending data, PJL, custom UI locks and solution functions, against the printer stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Data.Snmp;

namespace Umbrella.PF.BusinessLogic
{
    /// <summary>
    /// Runs an operation on each device in turn, telling the callback that it is processing and then its final result.
    /// </summary>
    internal static class DeviceRun
    {
        public static Task<List<T>> Each<TItem, T>(List<TItem> items, Func<TItem, DeviceData> deviceOf, Action<TItem, T> callback, Func<TItem, T> run)
            where T : UmbrellaCallbackResult, new() =>
            Task.Run(() => items.Select(item =>
            {
                var device = deviceOf(item);
                callback(item, new T { ClientId = device.ClientId, MachineId = device.MachineId, Result = CallbackResult.Processing });
                var result = run(item);
                result.ClientId = device.ClientId;
                result.MachineId = device.MachineId;
                callback(item, result);
                return result;
            }).ToList());

        /// <summary>
        /// Runs the work for each device in order: the callback hears Processing and then the device's final result.
        /// </summary>
        public static Task<List<UmbrellaCallbackResult>> Each<TItem>(Action<UmbrellaCallbackResult> callback, List<TItem> items,
                                                                     Func<TItem, DeviceData> deviceOf, Func<TItem, CallbackResult> work) =>
            Each<TItem, UmbrellaCallbackResult>(items, deviceOf, (_, result) => callback?.Invoke(result),
                                                item => new UmbrellaCallbackResult { Result = work(item) });

        /// <summary>
        /// The data of the file as the printer receives it: FailureFileNotFound when there is no such file.
        /// </summary>
        public static CallbackResult WithFile(string path, Func<byte[], CallbackResult> work) =>
            File.Exists(path) ? work(File.ReadAllBytes(path)) : CallbackResult.FailureFileNotFound;
    }
}

namespace Umbrella.PF.BusinessLogic.Send
{
    using Umbrella.PF.BusinessLogic;

    public class Send
    {
        private static readonly Regex PjlCommand =
            new Regex(@"@PJL[ \t]+(SET|DEFAULT|INQUIRE|DINQUIRE|INFO)[ \t]+([^=\s]+)(?:[ \t]*=[ \t]*([^\r\n]*?))?[ \t]*\r?$",
                      RegexOptions.IgnoreCase | RegexOptions.Multiline);

        public Task<List<UmbrellaCallbackResult>> SendFile(Action<UmbrellaCallbackResult> callback, List<KeyValuePair<DeviceData, string>> devices,
                                                           SnmpConfig snmpConfig, CancellationToken cancellationToken, bool fromCache,
                                                           int writeTotalCycle = 1000) =>
            DeviceRun.Each(callback, devices, pair => pair.Key, pair => DeviceRun.WithFile(pair.Value, data =>
                DeviceStore.Update(pair.Key, record =>
                {
                    record.DataReceived.Add("send " + Convert.ToBase64String(data));
                    Interpret(record, data);
                    return CallbackResult.Success;
                })));

        /// <summary>
        /// Sends the PJL data and gives the printer's answer to its queries; GetInformationFailed when it asks nothing.
        /// </summary>
        public Task<(CallbackResult result, byte[] responseData)> ReadPjl(DeviceData device, byte[] data, SnmpConfig snmpConfig,
                                                                         int retryCount, int timeoutSeconds, bool fromCache)
        {
            var answer = "";
            var result = DeviceStore.Update(device, record =>
            {
                answer = Interpret(record, data);
                return answer.Length == 0 ? CallbackResult.GetInformationFailed : CallbackResult.Success;
            });
            return Task.FromResult((result, Encoding.ASCII.GetBytes(answer)));
        }

        /// <summary>
        /// Runs the PJL commands in order as the printer does: SET and DEFAULT change its variables, INQUIRE and DINQUIRE
        /// echo the command and answer NAME=VALUE ("?" for an unknown name), INFO ID answers the model; each answer ends with a form feed.
        /// </summary>
        private static string Interpret(DeviceRecord record, byte[] data)
        {
            var answer = new StringBuilder();
            foreach (Match command in PjlCommand.Matches(Encoding.Latin1.GetString(data)))
            {
                var verb = command.Groups[1].Value.ToUpperInvariant();
                var name = command.Groups[2].Value.ToUpperInvariant();
                if (verb == "SET" || verb == "DEFAULT")
                {
                    if (command.Groups[3].Success)
                    {
                        record.PjlVariables[name] = command.Groups[3].Value;
                    }
                }
                else if (verb != "INFO" || name == "ID")
                {
                    var value = verb == "INFO" ? $"\"{record.Model}\""
                                               : name + "=" + (record.PjlVariables.TryGetValue(name, out var set) ? set : "\"?\"");
                    answer.Append($"@PJL {verb} {name}\r\n{value}\r\n\f");
                }
            }

            return answer.ToString();
        }
    }
}

namespace Umbrella.PF.BusinessLogic.CryptPjl
{
    using Umbrella.PF.BusinessLogic;

    public static class CryptPjl
    {
        public static Task<List<UmbrellaCallbackResult>> SetCryptPjlData(Action<UmbrellaCallbackResult> callback, List<DeviceData> devices,
                                                                         string cryptPjlFilePath, string solutionProviderId, SnmpConfig snmpConfig,
                                                                         CancellationToken cancellationToken, bool fromCache, int writeTotalCycle = 1000) =>
            DeviceRun.Each(callback, devices, device => device, device => DeviceRun.WithFile(cryptPjlFilePath, data =>
                DeviceStore.UpdateWithPassword(device, record =>
                {
                    record.DataReceived.Add($"cpsend {solutionProviderId} {Convert.ToBase64String(data)}");
                    return CallbackResult.Success;
                })));
    }
}

namespace Umbrella.PF.BusinessLogic.CustomUiDeploy
{
    using Umbrella.PF.BusinessLogic;

    public static class CustomUiDeploy
    {
        /// <summary>
        /// Locking sets the lock password; unlocking a locked printer needs that same password, else AuthError.
        /// </summary>
        public static Task<List<UmbrellaCallbackResult>> SetCustomUiDataWriteLock(Action<UmbrellaCallbackResult> callback, List<DeviceData> devices,
                                                                                  bool isLock, string cuiLockPassword, bool viaUsb,
                                                                                  SnmpConfig snmpConfig, CancellationToken cancellationToken,
                                                                                  bool fromCache, int processTimeout = 30) =>
            DeviceRun.Each(callback, devices, device => device, device => DeviceStore.UpdateWithPassword(device, record =>
            {
                if (!isLock && record.CuiLocked && record.CuiLockPassword != cuiLockPassword)
                {
                    return CallbackResult.AuthError;
                }

                record.CuiLocked = isLock;
                record.CuiLockPassword = isLock ? cuiLockPassword : null;
                return CallbackResult.Success;
            }));
    }
}

namespace Umbrella.PF.BusinessLogic.LightSolution
{
    using Umbrella.PF.BusinessLogic;

    public class LightSolutionMain
    {
        public LightSolutionMain(string productName, string version)
        {
            ProductName = productName;
            Version = version;
        }

        public string ProductName { get; }

        public string Version { get; }

        /// <summary>
        /// Reads each device's activated functions (null when none) and marks the devices read; succeeded when any was read.
        /// </summary>
        public Task<(bool isSucceeded, List<DeviceData> devices)> GetActivatedLightSolutionFunction(List<DeviceData> devices,
                                                                                                    ConfigurationControl configuration)
        {
            var records = DeviceStore.Update(all => all);
            devices.ForEach(device =>
            {
                var record = records.FirstOrDefault(r => r.MachineId == device.MachineId
                                                      && r.SnmpReadCommunity == configuration.SectionSnmp.Snmpv1ReadCommunityName);
                device.ActivatedFunctionsUpdated = record != null;
                device.ActivatedFunctions = String.IsNullOrEmpty(record?.ActivatedFunctions) ? null : record.ActivatedFunctions;
            });
            return Task.FromResult((devices.Any(d => d.ActivatedFunctionsUpdated), devices));
        }

        public Task<List<UmbrellaCallbackResult>> DoLightSolutionActivateWithCodeListAsync(Action<UmbrellaCallbackResult> callback, List<DeviceData> devices,
                                                                                            List<string> licenseCodes, ConfigurationControl configuration,
                                                                                            string resultFolderPath, Action<int> progress,
                                                                                            bool is_run_from_command)
        {
            var done = 0;
            return DeviceRun.Each(callback, devices, device => device, device =>
            {
                var result = licenseCodes.Count == 0
                                 ? CallbackResult.InvalidArgument
                                 : DeviceStore.UpdateWithPassword(device, _ => RefuseCodes(device, licenseCodes, resultFolderPath));
                progress?.Invoke(++done * 100 / devices.Count);
                return result;
            });
        }

        public Task DoLightSolutionActivateWithCodePathAsync(Action<UmbrellaCallbackResult> callback, List<DeviceData> devices, string licenseCodeFilePath,
                                                             ConfigurationControl configuration, string resultFolderPath, Action<int> progress,
                                                             bool is_run_from_command)
        {
            if (!File.Exists(licenseCodeFilePath))
            {
                return DeviceRun.Each(callback, devices, device => device, _ => CallbackResult.FailureFileNotFound);
            }

            var codes = File.ReadAllLines(licenseCodeFilePath).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
            return DoLightSolutionActivateWithCodeListAsync(callback, devices, codes, configuration, resultFolderPath, progress, is_run_from_command);
        }

        /// <summary>
        /// Once the printer has taken the password, the maker's licence server checks each code; it is not here, and its
        /// stand-in refuses every code. The refusals are written to the device's file in the result folder.
        /// </summary>
        private static CallbackResult RefuseCodes(DeviceData device, List<string> licenseCodes, string resultFolderPath)
        {
            var lines = licenseCodes.Select(code => $"{device.Ip},{device.ModelName},{device.Serial},{code},LicenseError,The licence server refused the licence code.");
            File.AppendAllLines(Path.Combine(resultFolderPath, device.MachineId + ".csv"), lines);
            return CallbackResult.LicenseError;
        }
    }
}
