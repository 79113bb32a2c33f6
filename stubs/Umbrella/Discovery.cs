// Replaces the maker's Umbrella library: discovery of the virtual printers and the profile export.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace Umbrella.Common.Data.Deploy
{
    public class DeviceProfile
    {
        public string IpAddress { get; set; }

        public string NodeName { get; set; }

        public string SerialNumber { get; set; }

        public string MacAddress { get; set; }

        public string ModelName { get; set; }

        public string MachineId { get; set; }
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

        /// <summary>
        /// A device that the multi-device commands can address: it has an IP address and a machine id.
        /// </summary>
        public static bool IsValidForMdt(this DeviceData device) => !device.Ip.IsEmpty() && !device.MachineId.IsEmpty();

        public static DeviceProfile ToDeviceProfile(this DeviceData device) => new DeviceProfile
        {
            IpAddress = device.Ip,
            NodeName = device.NodeName,
            SerialNumber = device.Serial,
            MacAddress = device.MacAddress,
            ModelName = device.ModelName,
            MachineId = device.MachineId
        };
    }
}

namespace Umbrella.PF.BusinessLogic.Discovery
{
    public class Discovery
    {
        /// <summary>
        /// Reports each printer that answers the configured SNMP read community: with broadcast every printer, with unicast
        /// those whose IP address or node name is listed or whose IP address lies in one of the IP ranges.
        /// </summary>
        public Task DiscoverDeviceAsync(Action<DeviceData> onFound, ConfigurationControl configuration, CancellationToken cancellationToken)
        {
            var target = configuration.SectionDeviceTarget;
            var devices = DeviceStore.Find(r => r.SnmpReadCommunity == configuration.SectionSnmp.Snmpv1ReadCommunityName
                                             && (target.EnableBroadcast || (target.EnableUnicast && IsUnicastTarget(r, configuration))));
            foreach (var device in devices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                onFound(device);
            }

            return Task.CompletedTask;
        }

        private static bool IsUnicastTarget(DeviceRecord record, ConfigurationControl configuration)
        {
            var address = ToNumber(record.Ip);
            var isListed = configuration.SectionDeviceTarget.UnicastAddresses
                                        .Select(a => a.Trim())
                                        .Any(a => a == record.Ip || String.Equals(a, record.NodeName, StringComparison.OrdinalIgnoreCase));
            return isListed
                || configuration.SectionDeviceTargetIpRanges.Any(r => address != null && ToNumber(r.Start) <= address && address <= ToNumber(r.End));
        }

        private static uint? ToNumber(string ip) =>
            IPAddress.TryParse(ip?.Trim(), out var address) && address.AddressFamily == AddressFamily.InterNetwork
                ? BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes())
                : null;
    }
}

namespace Umbrella.PF.BusinessLogic.Deploy
{
    public partial class Deploy
    {
        private static readonly DeployProfileHeader[] ExportedColumns =
            {
                DeployProfileHeader.IpAddress, DeployProfileHeader.NodeName, DeployProfileHeader.SerialNumber, DeployProfileHeader.MacAddress,
                DeployProfileHeader.ModelName, DeployProfileHeader.MACHINE_ID, DeployProfileHeader.Password, DeployProfileHeader.FilePath,
                DeployProfileHeader.EdpkFilePassword, DeployProfileHeader.NewPassword, DeployProfileHeader.CuiLockPassword,
                DeployProfileHeader.PROFILE_DIR
            };

        /// <summary>
        /// Writes the profile of the devices: a CSV with the columns of every profile command, those the device does not
        /// tell (passwords, files) left for the user to fill in, or
        /// with a profile password a zip holding that CSV as an AES-256 entry under the password.
        /// </summary>
        public static Task ExportSettingProfiles(List<SettingProfile> profiles, string outputPath, ConfigurationSectionOperationMode operationMode,
                                                 string profilePassword, string delimiter)
        {
            var csv = new StringBuilder();
            csv.AppendLine(CsvText.Format(ExportedColumns.Select(c => c.GetString()), delimiter));
            foreach (var d in profiles.Select(p => p.DeviceInformation))
            {
                var row = new[] { d.IpAddress, d.NodeName, d.SerialNumber, d.MacAddress, d.ModelName, d.MachineId };
                csv.AppendLine(CsvText.Format(row.Concat(Enumerable.Repeat("", ExportedColumns.Length - row.Length)), delimiter));
            }

            var bytes = new UTF8Encoding(false).GetBytes(csv.ToString());
            if (profilePassword == null)
            {
                File.WriteAllBytes(outputPath, bytes);
                return Task.CompletedTask;
            }

            using var zip = new ZipOutputStream(File.Create(outputPath)) { Password = profilePassword };
            zip.PutNextEntry(new ZipEntry(Path.GetFileNameWithoutExtension(outputPath) + ".csv") { AESKeySize = 256 });
            zip.Write(bytes, 0, bytes.Length);
            zip.CloseEntry();
            return Task.CompletedTask;
        }
    }
}
