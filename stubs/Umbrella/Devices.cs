// Stands in for the printers: each virtual printer is a record of the JSON file named by UMBRELLA_DEVICES.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Phoenix;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Deployment;

namespace Umbrella.Common.Data.Phoenix
{
    public class PhoenixCapability
    {
        public enum CapabilityStatus
        {
            Off,
            On
        }

        public CapabilityStatus CertificationInfo { get; set; }
    }
}

namespace Umbrella.Common.Data.Device
{
    using ConfigurationControl = Umbrella.Common.Data.ConfigurationControl.ConfigurationControl;

    public enum ModelType
    {
        Standard,
        ConfigurationControl
    }

    public enum CommunicationType
    {
        Snmp,
        Usb
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum BrMupRegistrationStatus
    {
        Unregistered,
        Registered
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum BrMupRegistrationError
    {
        None,
        InternalError,
        NoUserCode,
        Timeout,
        ServiceUnavailable,
        CertificateError,
        ServerDnsError,
        ServerConnectError,
        UnknownError
    }

    public class CertificateRecord
    {
        public string CommonName { get; set; }

        public DateTime Expiry { get; set; }
    }

    /// <summary>
    /// One virtual printer of the devices file.
    /// </summary>
    public class DeviceRecord
    {
        public string Ip { get; set; }

        public string NodeName { get; set; }

        public string Serial { get; set; }

        public string MacAddress { get; set; }

        public string Model { get; set; }

        public string MachineId { get; set; }

        public string SnmpReadCommunity { get; set; } = "public";

        public string AdminPassword { get; set; }

        public string InitialPassword { get; set; }

        public bool ConfigurationControl { get; set; }

        public JObject Settings { get; set; } = new JObject();

        public string ActivatedFunctions { get; set; }

        public bool PjlFilterSupport { get; set; }

        public bool PclFilterSupport { get; set; }

        public string PjlFilterName { get; set; }

        public string PclFilterName { get; set; }

        public bool MupSupport { get; set; }

        public BrMupRegistrationStatus MupStatus { get; set; }

        public BrMupRegistrationError MupError { get; set; }

        public string MupErrorDetail { get; set; }

        public bool CertificateSupport { get; set; }

        public List<CertificateRecord> Certificates { get; set; } = new List<CertificateRecord>();

        public bool CuiLocked { get; set; }

        public string CuiLockPassword { get; set; }

        public Dictionary<string, string> PjlVariables { get; set; } = new Dictionary<string, string>();

        public List<string> DataReceived { get; set; } = new List<string>();

        public List<string> StatusLog { get; set; } = new List<string>();
    }

    /// <summary>
    /// Reads and changes the devices file under one lock, so that concurrent commands see each change.
    /// </summary>
    public static class DeviceStore
    {
        public static T Update<T>(Func<List<DeviceRecord>, T> change)
        {
            var path = Environment.GetEnvironmentVariable("UMBRELLA_DEVICES");
            if (String.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return change(new List<DeviceRecord>());
            }

            using var fileLock = Lock(path + ".lock");
            var records = JsonConvert.DeserializeObject<List<DeviceRecord>>(File.ReadAllText(path)) ?? new List<DeviceRecord>();
            var result = change(records);
            File.WriteAllText(path, JsonConvert.SerializeObject(records, Formatting.Indented));
            return result;
        }

        /// <summary>
        /// Runs the change on the record of the device: NotFoundSpecifiedDevice when the device is gone.
        /// </summary>
        public static CallbackResult Update(DeviceData device, Func<DeviceRecord, CallbackResult> change) =>
            Update(records =>
            {
                var record = records.FirstOrDefault(r => r.MachineId == device.MachineId);
                return record == null ? CallbackResult.NotFoundSpecifiedDevice : change(record);
            });

        /// <summary>
        /// Runs the change when the device password is the printer's admin password, else AuthError.
        /// </summary>
        public static CallbackResult UpdateWithPassword(DeviceData device, Func<DeviceRecord, CallbackResult> change) =>
            Update(device, record => record.AdminPassword == device.DevicePassword ? change(record) : CallbackResult.AuthError);

        public static List<DeviceData> Find(Func<DeviceRecord, bool> match) =>
            Update(records => records.Where(match).Select(r => new DeviceData(r)).ToList());

        private static FileStream Lock(string lockPath)
        {
            while (true)
            {
                try
                {
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    Thread.Sleep(20);
                }
            }
        }
    }

    public class DeviceData
    {
        public DeviceData(DeviceRecord record)
        {
            Ip = record.Ip;
            NodeName = record.NodeName;
            Serial = record.Serial;
            MacAddress = record.MacAddress;
            ModelName = record.Model;
            MachineId = record.MachineId;
            ClientId = record.MachineId;
            ModelType = record.ConfigurationControl ? ModelType.ConfigurationControl : ModelType.Standard;
            ActivatedFunctions = record.ActivatedFunctions;
            PjlFilterSupport = record.PjlFilterSupport;
            PclFilterSupport = record.PclFilterSupport;
            PjlFilterName = record.PjlFilterName;
            PclFilterName = record.PclFilterName;
            MupSupport = record.MupSupport;
            MupRegistrationStatus = record.MupStatus;
            MupRegistrationError = record.MupError;
            MupErrorDetail = record.MupErrorDetail ?? "";
            PhoenixCapability.CertificationInfo = record.CertificateSupport
                                                      ? PhoenixCapability.CapabilityStatus.On
                                                      : PhoenixCapability.CapabilityStatus.Off;
        }

        public string Ip { get; set; }

        public string NodeName { get; set; }

        public string Serial { get; set; }

        public string MacAddress { get; set; }

        public string ModelName { get; set; }

        public string MachineId { get; set; }

        public string ClientId { get; set; }

        public string DevicePassword { get; set; }

        public ModelType ModelType { get; set; }

        public CommunicationType CommunicationType { get; set; } = CommunicationType.Snmp;

        public bool IsSupportOdmTypeDeployment { get; set; }

        public string ActivatedFunctions { get; set; }

        public bool ActivatedFunctionsUpdated { get; set; }

        public bool PjlFilterSupport { get; set; }

        public bool PclFilterSupport { get; set; }

        public string PjlFilterName { get; set; }

        public string PclFilterName { get; set; }

        public bool MupSupport { get; set; }

        public BrMupRegistrationStatus MupRegistrationStatus { get; set; }

        public BrMupRegistrationError MupRegistrationError { get; set; }

        public string MupErrorDetail { get; set; }

        public PhoenixCapability PhoenixCapability { get; set; } = new PhoenixCapability();

        /// <summary>
        /// The devices that match every one of IP, node name and serial given, of the model and SNMP community asked for.
        /// </summary>
        public static List<DeviceData> Search(string ip, string nodeName, string serial, string model, ConfigurationControl configuration) =>
            DeviceStore.Find(r => (String.IsNullOrEmpty(ip) || r.Ip == ip)
                               && (String.IsNullOrEmpty(nodeName) || String.Equals(r.NodeName, nodeName, StringComparison.OrdinalIgnoreCase))
                               && (String.IsNullOrEmpty(serial) || String.Equals(r.Serial, serial, StringComparison.OrdinalIgnoreCase))
                               && (String.IsNullOrEmpty(model) || (r.Model ?? "").Contains(model, StringComparison.OrdinalIgnoreCase))
                               && r.SnmpReadCommunity == configuration.SectionSnmp.Snmpv1ReadCommunityName
                               && !(String.IsNullOrEmpty(ip) && String.IsNullOrEmpty(nodeName) && String.IsNullOrEmpty(serial)));
    }

    public class DeviceDataCreator
    {
        public Task<(DeviceData device, bool fromCache)> SearchDeviceAsync(DeviceIdentificationOption option, ConfigurationControl configuration)
        {
            var device = DeviceData.Search(option.IpAddress, option.NodeName, option.SerialNumber, option.ModelName, configuration)
                                   .FirstOrDefault();
            if (device != null)
            {
                device.DevicePassword = option.Password;
            }

            return Task.FromResult((device, false));
        }
    }
}
