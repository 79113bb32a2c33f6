// Stands in for Microsoft's Universal Print registration, a cloud service behind a Microsoft sign-in that is not here.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Result;

namespace Umbrella.PF.BusinessLogic.Deploy
{
    public class MupRegisterProfile
    {
        public MupRegisterProfile(DeviceData device, SettingFileData settingFileData, string packagePassword, bool isSolutionProvider)
        {
            Device = device;
            SettingFileData = settingFileData;
            PackagePassword = packagePassword;
            IsSolutionProvider = isSolutionProvider;
        }

        public DeviceData Device { get; }

        public SettingFileData SettingFileData { get; }

        public string PackagePassword { get; }

        public bool IsSolutionProvider { get; }
    }

    public class MupResult
    {
        public CallbackResult Result { get; set; }

        public BrMupRegistrationError Error { get; set; }
    }

    public class MicrosoftUniversalPrint
    {
        public Task RegisterAsync(Action<(string machineId, MupResult result)> callback, List<MupRegisterProfile> profiles,
                                  ConfigurationControl configuration, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
    }
}
