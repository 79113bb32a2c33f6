// Replaces the maker's Umbrella library: start-up helpers, file and string utilities.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Umbrella.Common.Data.Deploy;

namespace Umbrella.Common.Util
{
    public static class SettingUtils
    {
        private const int SchemaRevisionMax = 10;

        // The maker's libraries registered the licence of a component they used; this replacement uses none.
        public static void RegisterLicense()
        {
        }

        public static int GetSchemaRevisionMax() => SchemaRevisionMax;

        public static string GetMyLocalAppDirectory(string appName)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                                                              Environment.SpecialFolderOption.Create),
                                    appName);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static class FileUtil
    {
        public static void WriteAllText(string path, string contents)
        {
            Umbrella.PF.BusinessLogic.Deploy.Mapply.Util.MakeSureFolderPath(path);
            File.WriteAllText(path, contents);
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            Umbrella.PF.BusinessLogic.Deploy.Mapply.Util.MakeSureFolderPath(path);
            File.WriteAllBytes(path, bytes);
        }
    }

    public static class JsonUtil
    {
        public static JObject ParseToJObjectWoTimeZoneConversion(string json) =>
            JObject.Load(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None });
    }

    public static class StringUtil
    {
        /// <summary>
        /// True for a password that holds fewer than three of lowercase letters, uppercase letters, digits and symbols.
        /// </summary>
        public static bool IsMatchWithWeakPassword(string password)
        {
            var kinds = new[]
                {
                    password.Any(char.IsLower),
                    password.Any(char.IsUpper),
                    password.Any(char.IsDigit),
                    password.Any(c => !char.IsLetterOrDigit(c))
                };
            return kinds.Count(k => k) < 3;
        }
    }

    public class AppSettings
    {
        public bool Debug { get; set; }
    }

    public class AppSettingsManager
    {
        public AppSettings AppSettings { get; private set; } = new AppSettings();

        public async Task Load(string path)
        {
            if (File.Exists(path))
            {
                AppSettings = JsonConvert.DeserializeObject<AppSettings>(await File.ReadAllTextAsync(path)) ?? new AppSettings();
            }
        }
    }

    public static class SettingDebugger
    {
        /// <summary>
        /// Debug messages reach the text log only when the app settings ask for it.
        /// </summary>
        public static bool Enabled { get; private set; }

        public static void Setup(bool debug) => Enabled = debug;
    }
}

namespace Umbrella.Common.Util.Http
{
    public static class ProtocolSetup
    {
        public static void SetTlsVersion()
        {
            // .NET negotiates TLS 1.2 or newer by itself; nothing is left to set.
        }
    }
}

namespace Umbrella.Common.Data.Deploy
{
    public enum SettingCommunicationMode
    {
        Standard,
        Web
    }
}

namespace Umbrella.PF.Control.Deploy
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }

    public static class PhoenixSessionManager
    {
        /// <summary>
        /// Keeps the printers' sessions open in the communication mode until it is disposed; the printer stand-in needs no session.
        /// </summary>
        public sealed class PhoenixSessionManagerMaintainer : IDisposable
        {
            public PhoenixSessionManagerMaintainer(SettingCommunicationMode mode)
            {
            }

            public void Dispose()
            {
            }
        }
    }
}

namespace Umbrella.PF.BusinessLogic.Deploy.Mapply
{
    public static class Util
    {
        public static void MakeSureFolderPath(string filePath)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            Directory.CreateDirectory(directory);
        }
    }
}
