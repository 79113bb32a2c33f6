// Replaces the maker's Umbrella library: sending data, PJL, custom UI locks and solution functions, against the printer stand-in.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Data.Snmp;

namespace Umbrella.PF.BusinessLogic.Send
{
    public class Send
    {
        public Task<List<UmbrellaCallbackResult>> SendFile(Action<UmbrellaCallbackResult> callback, List<KeyValuePair<DeviceData, string>> devices,
                                                           SnmpConfig snmpConfig, CancellationToken cancellationToken, bool isProxy,
                                                           int writeTotalCycle = 1000)
        {
            throw new NotImplementedException();
        }

        public Task<(CallbackResult result, byte[] responseData)> ReadPjl(DeviceData device, byte[] data, SnmpConfig snmpConfig,
                                                                         int retryCount, int timeoutSeconds, bool isProxy)
        {
            throw new NotImplementedException();
        }
    }
}

namespace Umbrella.PF.BusinessLogic.CryptPjl
{
    public static class CryptPjl
    {
        public static Task<List<UmbrellaCallbackResult>> SetCryptPjlData(Action<UmbrellaCallbackResult> callback, List<DeviceData> devices,
                                                                         string cryptPjlFilePath, string solutionProviderId, SnmpConfig snmpConfig,
                                                                         CancellationToken cancellationToken, bool isCached, int writeTotalCycle = 1000)
        {
            throw new NotImplementedException();
        }
    }
}

namespace Umbrella.PF.BusinessLogic.CustomUiDeploy
{
    public static class CustomUiDeploy
    {
        public static Task<List<UmbrellaCallbackResult>> SetCustomUiDataWriteLock(Action<UmbrellaCallbackResult> callback, List<DeviceData> devices,
                                                                                  bool isLock, string cuiLockPassword, bool viaUsb,
                                                                                  SnmpConfig snmpConfig, CancellationToken cancellationToken,
                                                                                  bool isPing, int processTimeout = 30)
        {
            throw new NotImplementedException();
        }
    }
}

namespace Umbrella.PF.BusinessLogic.LightSolution
{
    public class LightSolutionMain
    {
        public LightSolutionMain(string productName, string version)
        {
            ProductName = productName;
            Version = version;
        }

        public string ProductName { get; }

        public string Version { get; }

        public Task<(bool isSucceeded, List<DeviceData> devices)> GetActivatedLightSolutionFunction(List<DeviceData> devices,
                                                                                                    ConfigurationControl configuration)
        {
            throw new NotImplementedException();
        }

        public Task<List<UmbrellaCallbackResult>> DoLightSolutionActivateWithCodeListAsync(Action<UmbrellaCallbackResult> callback, List<DeviceData> devices,
                                                                                            List<string> licenseCodes, ConfigurationControl configuration,
                                                                                            string resultFolderPath, Action<int> progress,
                                                                                            bool is_run_from_command)
        {
            throw new NotImplementedException();
        }

        public Task DoLightSolutionActivateWithCodePathAsync(Action<UmbrellaCallbackResult> callback, List<DeviceData> devices, string licenseCodeFilePath,
                                                             ConfigurationControl configuration, string resultFolderPath, Action<int> progress,
                                                             bool is_run_from_command)
        {
            throw new NotImplementedException();
        }
    }
}
