// Replaces the maker's Umbrella library: apply, retrieve and password change, run against the printer stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Log;
using Umbrella.Common.Data.Result;

namespace Umbrella.Common.Data.Deploy
{
    public class DeployOptions
    {
        public enum CommunicationPort
        {
            Unsecured,
            SSL
        }

        public CommunicationPort Port { get; set; }

        public bool SkipValidate { get; set; }

        public bool SkipVerify { get; set; }

        public ConvertSettingOptions ConvertOptions { get; set; }

        public class ConvertSettingOptions
        {
            public enum SettingFormat
            {
                Json
            }

            public FileInfo Schema { get; set; }

            public FileInfo PjlTable { get; set; }

            public FileInfo EnumTable { get; set; }

            public SettingFormat Format { get; set; }

            public bool IgnorePjlConvertError { get; set; }
        }
    }

    public class DeployResult : UmbrellaCallbackResult
    {
        public List<string> Errors { get; } = new List<string>();

        public IEnumerable<string> ToErrorDetails() => Errors;
    }

    public class RetrieveResult
    {
        public string OutputFilePath { get; set; }
    }

    public class DeviceRetrieveProfile
    {
        public DeviceRetrieveProfile(DeviceData device, SettingFileData template, OutputFileInfo output, string password)
        {
            Device = device;
            Template = template;
            Output = output;
            Password = password;
        }

        public DeviceData Device { get; }

        public SettingFileData Template { get; }

        public OutputFileInfo Output { get; }

        public string Password { get; }

        public class OutputFileInfo
        {
            public enum DestinationType
            {
                File
            }

            public OutputFileInfo(DestinationType type, string path, string name, bool overwrite)
            {
                Type = type;
                Path = path;
                Name = name;
                Overwrite = overwrite;
            }

            public DestinationType Type { get; }

            public string Path { get; }

            public string Name { get; }

            public bool Overwrite { get; }
        }
    }
}

namespace Umbrella.PF.BusinessLogic.Deploy
{
    public partial class Deploy
    {
        public Task<List<DeployResult>> DeployAsync(Action<UmbrellaCallbackResult> callback, List<DeviceData> devices, string password,
                                                    SettingFileData settingFileData, ConfigurationControl configuration,
                                                    CancellationToken cancellationToken, bool nekoMode, string packagePassword,
                                                    DeployOptions deployOptions = null)
        {
            throw new NotImplementedException();
        }

        public Task<List<UmbrellaCallbackResult>> RetrieveAsync(Action<(UmbrellaCallbackResult umbrellaCallbackResult, RetrieveResult retrieveResult)> callback,
                                                                List<DeviceRetrieveProfile> profiles, ConfigurationControl configuration,
                                                                CancellationToken cancellationToken, bool nekoMode = false,
                                                                DeployOptions retrieveOptions = null)
        {
            throw new NotImplementedException();
        }

        public Task<List<UmbrellaCallbackResult>> RetrieveAsync(Action<(UmbrellaCallbackResult umbrellaCallbackResult, RetrieveResult retrieveResult)> callback,
                                                                List<DeviceData> devices, DeviceRetrieveProfile.OutputFileInfo.DestinationType destinationType,
                                                                string outputFilePath, ConfigurationControl configuration,
                                                                CancellationToken cancellationToken, bool nekoMode = false,
                                                                DeployOptions retrieveOptions = null, string pjlPassword = null)
        {
            throw new NotImplementedException();
        }
    }
}

namespace Umbrella.PF.BusinessLogic.Password
{
    public static class PasswordManage
    {
        public static Task<List<UmbrellaCallbackResult>> ChangeInitialPasswordAsync(Action<UmbrellaCallbackResult> callback, List<DeviceData> devices,
                                                                                    string newPassword, ConfigurationControl configuration,
                                                                                    CancellationToken cancellationToken, bool nekoMode = false)
        {
            throw new NotImplementedException();
        }
    }
}

namespace Umbrella.PF.BusinessLogic.UsbControl
{
    public static class PjlUtil
    {
        /// <summary>
        /// Appends the log category and the time to the printer's status log.
        /// </summary>
        public static void ExecuteWriteStatus(DeviceData device, LogCategory category) =>
            DeviceStore.Update(device, record =>
            {
                record.StatusLog.Add($"{category} {DateTime.Now:O}");
                return CallbackResult.Success;
            });
    }
}
