// Stands in for Microsoft's Universal Print registration, a cloud service behind a Microsoft sign-in that is not here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Result;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace Umbrella.PF.BusinessLogic.Deploy
{
    public class MupRegisterProfile
    {
        public MupRegisterProfile(DeviceData device, SettingFileData settingFileData, string packagePassword, bool fromCache)
        {
            Device = device;
            SettingFileData = settingFileData;
            PackagePassword = packagePassword;
        }

        public DeviceData Device { get; }

        public SettingFileData SettingFileData { get; }

        public string PackagePassword { get; }
    }

    public class MupResult
    {
        public CallbackResult Result { get; set; }

        public BrMupRegistrationError Error { get; set; }
    }

    public class MicrosoftUniversalPrint
    {
        /// <summary>
        /// Registers each printer when its password is right and its settings file opens (the file is applied like a
        /// deploy); a failure is kept on the printer as its registration error, which confirmmup reads.
        /// </summary>
        public async Task RegisterAsync(Action<(string machineId, MupResult result)> callback, List<MupRegisterProfile> profiles,
                                        ConfigurationControl configuration, CancellationToken cancellationToken)
        {
            foreach (var profile in profiles)
            {
                var deployed = (await new Deploy().DeployAsync(null, new List<DeviceData> { profile.Device }, profile.Device.DevicePassword,
                                                               profile.SettingFileData, configuration, cancellationToken, false,
                                                               profile.PackagePassword)).Single();
                var registered = deployed.Result == CallbackResult.Success;
                DeviceStore.Update(profile.Device, record =>
                {
                    record.MupStatus = registered ? BrMupRegistrationStatus.Registered : BrMupRegistrationStatus.Unregistered;
                    record.MupError = registered ? BrMupRegistrationError.None : BrMupRegistrationError.UnknownError;
                    record.MupErrorDetail = registered ? "" : String.Join(" ", deployed.ToErrorDetails().Prepend(McommonProfile.ConvertResultToMessage(deployed.Result)));
                    return CallbackResult.Success;
                });
                callback((profile.Device.MachineId, new MupResult { Result = deployed.Result, Error = registered ? BrMupRegistrationError.None : BrMupRegistrationError.UnknownError }));
            }
        }
    }
}
