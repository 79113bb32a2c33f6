// Replaces the maker's Umbrella library: the configuration sections, loaded from the network setting file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml.Serialization;
using Umbrella.Common.Data.Snmp;

namespace Umbrella.Common.Data.Snmp
{
    public class SnmpConfig
    {
        public string ReadCommunityName { get; set; }

        public string WriteCommunityName { get; set; }
    }
}

namespace Umbrella.Common.Data.ConfigurationControl
{
    public enum SmtpSettingAuth
    {
        None,
        Login,
        LoginLegacy
    }

    public enum SmtpSettingSsl
    {
        Default,
        StartTLS,
        TLS
    }

    public class ConfigurationSectionSnmp
    {
        public string Snmpv1ReadCommunityName { get; set; } = "public";

        public string Snmpv1WriteCommunityName { get; set; } = "internal";

        public SnmpConfig ConvertToSnmpConfig() => new SnmpConfig
        {
            ReadCommunityName = Snmpv1ReadCommunityName,
            WriteCommunityName = Snmpv1WriteCommunityName
        };
    }

    public class ConfigurationTargetIpRange
    {
        public string Start { get; set; }

        public string End { get; set; }
    }

    public class ConfigurationSectionDeviceTarget
    {
        public bool EnableBroadcast { get; set; } = true;

        public bool EnableUnicast { get; set; }

        public bool EnableBragent { get; set; }

        public bool EnableUsb { get; set; }

        public List<string> BroadcastAddresses { get; set; } = new List<string> { "255.255.255.255" };

        public List<string> UnicastAddresses { get; set; } = new List<string>();

        public List<ConfigurationTargetIpRange> IpRanges { get; set; } = new List<ConfigurationTargetIpRange>();
    }

    public class ConfigurationSectionOperationMode
    {
        public bool AdvancedModeEnable { get; set; }
    }

    public class ConfigurationSectionSmtpSettings
    {
        public string ServerName { get; set; }

        public int ServerPort { get; set; } = 25;

        public string AuthUsername { get; set; }

        public string AuthPassword { get; set; }

        public SmtpSettingAuth Auth { get; set; }

        public SmtpSettingSsl Ssl { get; set; }

        public bool SslVerifyCertificate { get; set; }
    }

    /// <summary>
    /// The network setting file: XML whose root element NetworkSetting holds the sections as elements.
    /// </summary>
    [XmlRoot("NetworkSetting")]
    public class NetworkSetting
    {
        public ConfigurationSectionSnmp Snmp { get; set; } = new ConfigurationSectionSnmp();

        public ConfigurationSectionDeviceTarget DeviceTarget { get; set; } = new ConfigurationSectionDeviceTarget();

        public ConfigurationSectionOperationMode OperationMode { get; set; } = new ConfigurationSectionOperationMode();

        public ConfigurationSectionSmtpSettings SmtpSettings { get; set; } = new ConfigurationSectionSmtpSettings();
    }

    public class ConfigurationControl
    {
        private NetworkSetting _setting = new NetworkSetting();

        public ConfigurationSectionSnmp SectionSnmp => _setting.Snmp;

        public ConfigurationSectionDeviceTarget SectionDeviceTarget => _setting.DeviceTarget;

        public List<ConfigurationTargetIpRange> SectionDeviceTargetIpRanges => _setting.DeviceTarget.IpRanges;

        public ConfigurationSectionOperationMode SectionOperationMode => _setting.OperationMode;

        public ConfigurationSectionSmtpSettings SectionSmtpSettings => _setting.SmtpSettings;

        /// <summary>
        /// Loads the network setting file: 0 when it was loaded, else non-zero.
        /// </summary>
        public int GetFileForMdt(string path)
        {
            try
            {
                using var stream = File.OpenRead(path);
                _setting = (NetworkSetting)new XmlSerializer(typeof(NetworkSetting)).Deserialize(stream);
                return 0;
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is UnauthorizedAccessException)
            {
                return 1;
            }
        }
    }

    public static class ConfigurationPropertySetHelper
    {
        /// <summary>
        /// Sets the property that the selector names when the value differs from the one set.
        /// </summary>
        public static void CheckAndSet<TSection, TValue>(TSection section, Expression<Func<TSection, TValue>> selector, TValue value)
        {
            var property = (PropertyInfo)((MemberExpression)selector.Body).Member;
            if (!Equals(property.GetValue(section), value))
            {
                property.SetValue(section, value);
            }
        }
    }
}
