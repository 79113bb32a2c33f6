// Replaces the maker's Umbrella library: apply, retrieve and password change, run against the printer stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Log;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Util;
using Umbrella.Common.Util.Deploy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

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

        internal string OutputPath => String.IsNullOrEmpty(Output.Name) ? Output.Path : System.IO.Path.Combine(Output.Path, Output.Name);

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
    /// <summary>
    /// Each operation checks the DevicePassword that the device carries (from the search, a deploy key or a profile row).
    /// </summary>
    public partial class Deploy
    {
        public Task<List<DeployResult>> DeployAsync(Action<UmbrellaCallbackResult> callback, List<DeviceData> devices, string password,
                                                    SettingFileData settingFileData, ConfigurationControl configuration,
                                                    CancellationToken cancellationToken, bool fromCache, string packagePassword,
                                                    DeployOptions deployOptions = null) =>
            DeviceRun.Each(devices, device => device, (_, result) => callback?.Invoke(result),
                           device => Apply(device, settingFileData, packagePassword, deployOptions ?? new DeployOptions()));

        public Task<List<UmbrellaCallbackResult>> RetrieveAsync(Action<(UmbrellaCallbackResult umbrellaCallbackResult, RetrieveResult retrieveResult)> callback,
                                                                List<DeviceRetrieveProfile> profiles, ConfigurationControl configuration,
                                                                CancellationToken cancellationToken, bool fromCache = false,
                                                                DeployOptions retrieveOptions = null) =>
            DeviceRun.Each(profiles, profile => profile.Device,
                           (profile, result) => callback?.Invoke((result, new RetrieveResult { OutputFilePath = profile.OutputPath })),
                           Retrieve);

        public Task<List<UmbrellaCallbackResult>> RetrieveAsync(Action<(UmbrellaCallbackResult umbrellaCallbackResult, RetrieveResult retrieveResult)> callback,
                                                                List<DeviceData> devices, DeviceRetrieveProfile.OutputFileInfo.DestinationType destinationType,
                                                                string outputFilePath, ConfigurationControl configuration,
                                                                CancellationToken cancellationToken, bool fromCache = false,
                                                                DeployOptions retrieveOptions = null, string pjlPassword = null) =>
            RetrieveAsync(callback,
                          devices.Select(device => new DeviceRetrieveProfile(device, null, new(destinationType, outputFilePath, String.Empty, true), pjlPassword)).ToList(),
                          configuration, cancellationToken, fromCache, retrieveOptions);

        private static DeployResult Apply(DeviceData device, SettingFileData settingFileData, string packagePassword, DeployOptions options)
        {
            var deployResult = new DeployResult();
            var (settings, result) = SettingsJson.Read(settingFileData, packagePassword);
            var errors = result == CallbackResult.Success ? Validate(settings, options) : new List<string>();
            var values = SettingsJson.Values(settings);
            deployResult.Result = DeviceStore.UpdateWithPassword(device, record =>
            {
                if (result != CallbackResult.Success || errors.Count > 0)
                {
                    deployResult.Errors.AddRange(errors);
                    return errors.Count > 0 ? CallbackResult.ValidationError : result;
                }

                record.Settings.Merge(values, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                if (options.SkipVerify)
                {
                    return CallbackResult.Success;
                }

                deployResult.Errors.AddRange(SettingsJson.Leaves(values)
                                                         .Select(leaf => (leaf.names, leaf.value, readBack: SettingsJson.Find(record.Settings, leaf.names)))
                                                         .Where(leaf => !JToken.DeepEquals(leaf.readBack, leaf.value))
                                                         .Select(leaf => $"{String.Join(".", leaf.names)}: applied {leaf.value.ToString(Formatting.None)}, "
                                                                       + $"read back {leaf.readBack?.ToString(Formatting.None) ?? "nothing"}"));
                return deployResult.Errors.Count == 0 ? CallbackResult.Success : CallbackResult.VerifyError;
            });
            return deployResult;
        }

        /// <summary>
        /// What keeps the settings from being applied: no pns settings file, or settings the schema does not have.
        /// </summary>
        private static List<string> Validate(JObject settings, DeployOptions options)
        {
            if (options.SkipValidate)
            {
                return new List<string>();
            }

            if ((string)(settings["attributes"] as JObject)?["software_id"] != SettingsJson.SoftwareId)
            {
                return new List<string> { $"attributes.software_id: not {SettingsJson.SoftwareId}" };
            }

            var schemaFile = options.ConvertOptions?.Schema;
            if (schemaFile == null)
            {
                return new List<string>();
            }

            JObject schema;
            try
            {
                schema = JObject.Parse(File.ReadAllText(schemaFile.FullName));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
            {
                return new List<string> { $"{schemaFile.FullName}: {e.Message}" };
            }

            return SettingsJson.Leaves(SettingsJson.Values(settings))
                               .Where(leaf => leaf.names.Aggregate((JToken)schema, (node, name) => ((node as JObject)?["properties"] as JObject)?[name]) == null)
                               .Select(leaf => $"{String.Join(".", leaf.names)}: not in the schema")
                               .ToList();
        }

        private static UmbrellaCallbackResult Retrieve(DeviceRetrieveProfile profile)
        {
            var (template, templateResult) = profile.Template == null ? (null, CallbackResult.Success) : SettingsJson.Read(profile.Template, profile.Password);
            JObject printerSettings = null;
            var result = DeviceStore.UpdateWithPassword(profile.Device, record =>
            {
                printerSettings = (JObject)record.Settings.DeepClone();
                return templateResult;
            });
            if (result != CallbackResult.Success)
            {
                return new UmbrellaCallbackResult { Result = result };
            }

            var retrieved = new JObject
            {
                ["attributes"] = new JObject { ["software_id"] = SettingsJson.SoftwareId, ["schema_revision"] = SettingUtils.GetSchemaRevisionMax() }
            };
            if (template == null)
            {
                retrieved.Merge(printerSettings);
            }
            else
            {
                foreach (var (names, _) in SettingsJson.Leaves(SettingsJson.Values(template)))
                {
                    var value = SettingsJson.Find(printerSettings, names);
                    if (value != null)
                    {
                        var parent = names.SkipLast(1).Aggregate(retrieved, (node, name) => (JObject)(node[name] ??= new JObject()));
                        parent[names.Last()] = value.DeepClone();
                    }
                }
            }

            var path = profile.OutputPath;
            var encrypted = Path.GetExtension(path).StartsWith(".e", StringComparison.OrdinalIgnoreCase);
            var entry = new SettingFileData(Path.ChangeExtension(Path.GetFileName(path), ".json"), Encoding.UTF8.GetBytes(retrieved.ToString()));
            FileUtil.WriteAllBytes(path, FilePackager.ArchiveToDpkData(new List<SettingFileData> { entry },
                                                                       encrypted ? new(FilePackager.Model.DPK_PLAIN) { Password = profile.Password } : null));
            return new UmbrellaCallbackResult { Result = CallbackResult.Success };
        }
    }

    /// <summary>
    /// A pns settings JSON: its attributes and its settings, each setting named by the path of property names to it.
    /// </summary>
    internal static class SettingsJson
    {
        public const string SoftwareId = "pns_firmware";

        /// <summary>
        /// The JSON of a settings file, .dpk or .edpk (opened with the password); null with the reason when it cannot be read.
        /// </summary>
        public static (JObject settings, CallbackResult result) Read(SettingFileData file, string password)
        {
            if (file == null || !file.Exists)
            {
                return (null, CallbackResult.FailureFileNotFound);
            }

            var extension = Path.GetExtension(file.Name).ToLowerInvariant();
            if (extension is ".dpk" or ".edpk")
            {
                file = FilePackager.ExtractDpkData(file.Contents, extension == ".edpk" ? new(FilePackager.Model.DPK_PLAIN) { Password = password } : null)
                                   .FirstOrDefault();
                if (file == null)
                {
                    return (null, extension == ".edpk" ? CallbackResult.ExCipherErrorPackageExtraction : CallbackResult.ExCipherErrorDpkOpen);
                }
            }

            try
            {
                var settings = JsonUtil.ParseToJObjectWoTimeZoneConversion(file.ReadAllText());
                return (settings, settings == null ? CallbackResult.ValidationError : CallbackResult.Success);
            }
            catch (JsonException)
            {
                return (null, CallbackResult.ValidationError);
            }
        }

        /// <summary>
        /// The settings without the attributes.
        /// </summary>
        public static JObject Values(JObject settings)
        {
            var values = (JObject)settings?.DeepClone() ?? new JObject();
            values.Remove("attributes");
            return values;
        }

        /// <summary>
        /// Each setting: a value that is no object with properties.
        /// </summary>
        public static IEnumerable<(string[] names, JToken value)> Leaves(JObject settings, string[] parent = null) =>
            settings.Properties().SelectMany(property =>
            {
                var names = (parent ?? Array.Empty<string>()).Append(property.Name).ToArray();
                return property.Value is JObject child && child.HasValues ? Leaves(child, names) : new[] { (names, property.Value) };
            });

        public static JToken Find(JObject settings, IEnumerable<string> names) =>
            names.Aggregate((JToken)settings, (node, name) => (node as JObject)?[name]);
    }
}

namespace Umbrella.PF.BusinessLogic.Password
{
    using Umbrella.PF.BusinessLogic.Deploy;

    public static class PasswordManage
    {
        /// <summary>
        /// Sets the admin password of each device that still has its initial one; AuthError for the others.
        /// </summary>
        public static Task<List<UmbrellaCallbackResult>> ChangeInitialPasswordAsync(Action<UmbrellaCallbackResult> callback, List<DeviceData> devices,
                                                                                    string newPassword, ConfigurationControl configuration,
                                                                                    CancellationToken cancellationToken, bool fromCache = false) =>
            DeviceRun.Each(devices, device => device, (_, result) => callback?.Invoke(result), device => new UmbrellaCallbackResult
            {
                Result = DeviceStore.Update(device, record =>
                {
                    if (record.AdminPassword != record.InitialPassword)
                    {
                        return CallbackResult.AuthError;
                    }

                    record.AdminPassword = newPassword;
                    return CallbackResult.Success;
                })
            });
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
