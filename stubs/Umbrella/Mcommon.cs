// Replaces the maker's Umbrella library: profiles (CSV), result files and the frame of the multi-device commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Deployment;

namespace Umbrella.Common.Deployment
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public static class StringValueExtensions
    {
        /// <summary>
        /// The StringValue of the enum member; aliases share the text of the member that carries it.
        /// </summary>
        public static string GetString(this Enum value) =>
            value.GetType()
                 .GetFields(BindingFlags.Public | BindingFlags.Static)
                 .Where(f => Equals(f.GetValue(null), value))
                 .Select(f => f.GetCustomAttribute<StringValueAttribute>()?.Value)
                 .FirstOrDefault(s => s != null);
    }

    public enum DeployProfileHeader
    {
        [StringValue("IpAddress")] IpAddress,
        Ip = IpAddress,
        IP_ADDRESS = IpAddress,
        [StringValue("NodeName")] NodeName,
        NODE_NAME = NodeName,
        [StringValue("PrinterName")] NodeName2,
        NodeNameForScan = NodeName2,
        COMPUTER_NAME = NodeName2,
        PrinterName = NodeName2,
        Name = NodeName2,
        Model = NodeName2,
        [StringValue("SerialNumber")] SerialNumber,
        SERIAL_NUMBER = SerialNumber,
        [StringValue("Password")] Password,
        DevicePassword = Password,
        FormatPassword = Password,
        [StringValue("FilePath")] FilePath,
        FileName = FilePath,
        SettingFilePath = FilePath,
        [StringValue("EdpkPassword")] EdpkFilePassword,
        [StringValue("NewPassword")] NewPassword,
        [StringValue("CuiLockPassword")] CuiLockPassword,
        [StringValue("MachineId")] MACHINE_ID,
        [StringValue("ProfileDir")] PROFILE_DIR,
        [StringValue("MacAddress")] MacAddress,
        [StringValue("ModelName")] ModelName
    }
}

namespace Umbrella.PF.BusinessLogic.Deploy.Mapply
{
    public static class CsvText
    {
        public static List<string[]> Parse(string text, string delimiter)
        {
            var rows = new List<string[]>();
            var fields = new List<string>();
            var field = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"' && field.Length == 0)
                {
                    quoted = true;
                }
                else if (String.CompareOrdinal(text, i, delimiter, 0, delimiter.Length) == 0)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                    i += delimiter.Length - 1;
                }
                else if (c == '\n' || c == '\r')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                    if (fields.Count > 1 || fields[0].Length > 0)
                    {
                        rows.Add(fields.ToArray());
                    }

                    fields.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }

            fields.Add(field.ToString());
            if (fields.Count > 1 || fields[0].Length > 0)
            {
                rows.Add(fields.ToArray());
            }

            return rows;
        }

        public static string Format(IEnumerable<string> fields, string delimiter) =>
            String.Join(delimiter,
                        fields.Select(f => f ?? "")
                              .Select(f => f.Contains(delimiter) || f.Contains('"') || f.Contains('\n') || f.Contains('\r')
                                               ? "\"" + f.Replace("\"", "\"\"") + "\""
                                               : f));
    }

    public class McommonResultObject
    {
        public string Result { get; set; } = "";

        public string ResultDetail { get; set; } = "";
    }

    public abstract class McommonProfile
    {
        protected McommonProfile(string[] values = null)
        {
            Values = values;
        }

        public string[] Values { get; }

        public string IpAddress { get; set; } = "";

        public string NodeName { get; set; } = "";

        public string SerialNumber { get; set; } = "";

        public virtual McommonResultObject ResultObject { get; set; } = new McommonResultObject();

        /// <summary>
        /// Records the result: true while it is only progress, false once it is final.
        /// </summary>
        public virtual bool OnNotify(CallbackResult result, bool isRecordTime = false)
        {
            if (IsProgress(result))
            {
                return true;
            }

            ResultObject.Result = result == CallbackResult.Success ? "Success" : "Error";
            ResultObject.ResultDetail = ConvertResultToMessage(result);
            return false;
        }

        public static bool IsProgress(CallbackResult result) => result == CallbackResult.PreSearch || result == CallbackResult.Processing;

        public override string ToString() =>
            String.Join(" ", new[] { IpAddress, NodeName, SerialNumber }.Where(s => !String.IsNullOrEmpty(s)));

        public static string ConvertResultToMessage(CallbackResult result) => result switch
        {
            CallbackResult.Success => "Success",
            CallbackResult.PreSearch => "Searching",
            CallbackResult.Processing => "Processing",
            CallbackResult.NotFoundSpecifiedDevice => "Make sure the device is connected.",
            CallbackResult.AuthError => "Make sure you specified the correct password.",
            CallbackResult.InvalidArgument => "Make sure the options and files you specified are correct.",
            CallbackResult.NotSupported => "Not supported",
            CallbackResult.ProhibitedOperationBecauseConfigurationControl => "The device is under configuration control; the operation is not allowed.",
            CallbackResult.ExCipherErrorPackageExtraction => "Package extraction error. Make sure you specified the correct password.",
            CallbackResult.ExCipherErrorDpkOpen => "Cannot open the package file.",
            CallbackResult.ExFileMgmtMissingMandatoryArgument => "You must specify a settings file.",
            CallbackResult.CsvFileNotFoundException or CallbackResult.FailureFileNotFound => "The file you specified does not exist.",
            CallbackResult.ValidationError => "The settings file is not valid.",
            CallbackResult.VerifyError => "The settings read back from the device differ from the ones applied.",
            CallbackResult.LicenseError => "The licence server refused the licence code.",
            CallbackResult.GetInformationFailed => "Cannot get the information from the device.",
            _ => result.ToString()
        };
    }

    /// <summary>
    /// The result file: the profile's columns with the result and its detail, a row for each final result.
    /// </summary>
    public sealed class McommonResultFileWriter : IDisposable
    {
        private readonly StreamWriter _writer;

        private readonly string _delimiter;

        public McommonResultFileWriter(string path, string[] headers, string delimiter)
        {
            Util.MakeSureFolderPath(path);
            _writer = new StreamWriter(path, false, new UTF8Encoding(false));
            _delimiter = delimiter;
            _writer.WriteLine(CsvText.Format(headers.Concat(new[] { "Result", "ResultDetail" }), delimiter));
            _writer.Flush();
        }

        public void WriteResult(McommonProfile profile)
        {
            var values = profile.Values ?? new[] { profile.IpAddress, profile.NodeName, profile.SerialNumber };
            lock (_writer)
            {
                _writer.WriteLine(CsvText.Format(values.Concat(new[] { profile.ResultObject.Result, profile.ResultObject.ResultDetail }),
                                                 _delimiter));
                _writer.Flush();
            }
        }

        public void Dispose() => _writer.Dispose();
    }

    public abstract class McommonProfileManager
    {
        private readonly List<string[]> _csv;

        private readonly string _profilePath;

        /// <summary>
        /// Reads the profile: a CSV file, or with a password a zip holding the CSV under that password.
        /// </summary>
        protected McommonProfileManager(string profilePath, string profilePassword, string delim)
        {
            _profilePath = profilePath;
            Delimiter = delim;
            _csv = CsvText.Parse(profilePassword == null ? File.ReadAllText(profilePath) : ReadZippedProfile(profilePath, profilePassword),
                                 delim);
        }

        /// <summary>
        /// The delimiter of the profile last read, which its result file takes too.
        /// </summary>
        public static string Delimiter { get; private set; } = ",";

        protected abstract List<DeployProfileHeader> RequiredHeaders { get; }

        protected abstract List<McommonProfile> CreateProfiles(List<string[]> csv, string profilePath);

        public string[] GetProfileHeaders() => _csv.FirstOrDefault() ?? Array.Empty<string>();

        public (bool isValid, string errorMessage) IsValidProfile(IMultiCommonOptionExceptResultFilePath option = null)
        {
            if (_csv.Count < 2)
            {
                return (false, "The profile you specified has no device rows: " + _profilePath);
            }

            var missing = RequiredHeaders.Select(h => h.GetString()).Distinct().Where(h => !_csv[0].Contains(h)).ToList();
            return missing.Any()
                       ? (false, "The profile you specified is incorrect format. Missing columns: " + String.Join(", ", missing))
                       : (true, null);
        }

        /// <summary>
        /// The profiles of the rows; with checkColumnCount a row whose column count is not the header's is an error.
        /// </summary>
        public (List<McommonProfile> profiles, string errorMessage) CreateProfiles(bool checkColumnCount = true)
        {
            var width = _csv[0].Length;
            var line = _csv.FindIndex(row => row.Length != width);
            if (checkColumnCount && line > 0)
            {
                return (null, $"The profile you specified is incorrect format. Row {line + 1} has {_csv[line].Length} columns, the header {width}.");
            }

            var rows = _csv.Select(row => row.Length < width ? row.Concat(Enumerable.Repeat("", width - row.Length)).ToArray() : row)
                           .ToList();
            return (CreateProfiles(rows, _profilePath), null);
        }

        private static string ReadZippedProfile(string path, string password)
        {
            using var zip = new ZipFile(path) { Password = password };
            var entry = zip.Cast<ZipEntry>().First(e => e.IsFile);
            using var reader = new StreamReader(zip.GetInputStream(entry));
            return reader.ReadToEnd();
        }
    }

    public abstract class McommonManager : IDisposable
    {
        protected McommonResultFileWriter ResultFileWriter { get; private set; }

        public bool HasError { get; protected set; }

        protected abstract bool IsSpecifiedOutputDir(IMultiCommonOption option);

        public (bool isSuccess, List<string> errorMessages) PrepareResultFile(IMultiCommonOption option, string[] headers)
        {
            try
            {
                if (IsSpecifiedOutputDir(option))
                {
                    Directory.CreateDirectory(option.OutputDirPath);
                }

                if (option.ResultFilePath != null)
                {
                    ResultFileWriter = new McommonResultFileWriter(option.ResultFilePath, headers, McommonProfileManager.Delimiter);
                }

                return (true, new List<string>());
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return (false, new List<string> { "Cannot write the result file: " + option.ResultFilePath, e.Message });
            }
        }

        protected (bool isFound, (DeviceData device, bool fromCache) device) SearchDevice(McommonProfile profile, ConfigurationControl configuration)
        {
            var device = DeviceData.Search(profile.IpAddress, profile.NodeName, profile.SerialNumber, null, configuration).FirstOrDefault();
            if (device == null)
            {
                OnNotify(profile, CallbackResult.NotFoundSpecifiedDevice, true,
                         McommonProfile.ConvertResultToMessage(CallbackResult.NotFoundSpecifiedDevice));
                return (false, (null, false));
            }

            return (true, (device, false));
        }

        protected void OnNotify(McommonProfile profile, CallbackResult result, bool isRecordTime = false, string detail = null)
        {
            profile.OnNotify(result, isRecordTime);
            if (detail != null)
            {
                profile.ResultObject.ResultDetail = detail;
            }

            Console.WriteLine($"State: {detail ?? McommonProfile.ConvertResultToMessage(result)} - {profile}");
            if (McommonProfile.IsProgress(result))
            {
                return;
            }

            if (result != CallbackResult.Success)
            {
                HasError = true;
            }

            ResultFileWriter?.WriteResult(profile);
        }

        protected void WriteResultAction(McommonProfile profile, string message) =>
            OnNotify(profile, CallbackResult.InvalidArgument, true, message);

        public static void ExitIfDuplicateDevices(IEnumerable<DeviceData> devices, string message = null)
        {
            var duplicate = devices.GroupBy(d => d.MachineId).FirstOrDefault(g => g.Count() > 1);
            if (duplicate == null)
            {
                return;
            }

            Console.WriteLine(message ?? "The profile names the same device more than once: " + duplicate.First().Ip);
            Environment.Exit(ExitCode.ToExitCode(AppLayerResult.DuplicateDevices));
        }

        public void Dispose() => ResultFileWriter?.Dispose();
    }
}
