// Replaces the maker's Umbrella library: discovery of the virtual printers and the profile export.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Device;

namespace Umbrella.Common.Data.Deploy
{
    public class DeviceProfile
    {
    }

    public class DeviceSettingProfile
    {
        public DeviceSettingProfile(DeviceData device)
        {
            Device = device;
        }

        public DeviceData Device { get; }
    }

    public class SettingProfile
    {
        public DeviceProfile DeviceInformation { get; set; }

        public DeviceSettingProfile Profile { get; set; }
    }
}

namespace Umbrella.PF.Control.Deploy.Extensions
{
    public static class DeployExtensions
    {
        public static bool IsEmpty(this string text) => String.IsNullOrWhiteSpace(text);

        public static bool IsValidForMdt(this DeviceData device) => throw new NotImplementedException();

        public static DeviceProfile ToDeviceProfile(this DeviceData device) => throw new NotImplementedException();
    }
}

namespace Umbrella.PF.BusinessLogic.Discovery
{
    public class Discovery
    {
        public Task DiscoverDeviceAsync(Action<DeviceData> onFound, ConfigurationControl configuration, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
    }
}

namespace Umbrella.PF.BusinessLogic.Deploy
{
    public partial class Deploy
    {
        public static Task ExportSettingProfiles(List<SettingProfile> profiles, string outputPath, ConfigurationSectionOperationMode operationMode,
                                                 string profilePassword, string delimiter)
        {
            throw new NotImplementedException();
        }
    }
}
