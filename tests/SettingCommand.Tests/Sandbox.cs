/*
 * Gives each test its own temporary folder, holding a copy of the stub devices file, and runs the
 * built program there through dotnet as a child process. The constructor copies the stub and,
 * unless agreeEula is false, first runs "eula --agree" and asserts exit code 0. Every run points
 * XDG_DATA_HOME and UMBRELLA_DEVICES into the folder, so the program's data and devices stay
 * inside it. Devices, Device and ChangeDevice read or edit that devices file as JSON between runs.
 * SetConfig affects only runs made after it, and Dispose deletes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SettingCommand.Tests
{
    /// <summary>
    /// A temporary folder with its own devices file and data folder, in which the built program runs as a child process.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// Found once per type, by climbing from the test output folder.
        /// </summary>
        private static readonly string RepositoryRoot = FindRepositoryRoot();

        public Sandbox(bool agreeEula = true)
        {
            Root = Directory.CreateTempSubdirectory("settingcommand-").FullName;
            DevicesPath = Path("devices.json");
            File.Copy(System.IO.Path.Combine(RepositoryRoot, "stubs", "devices.json"), DevicesPath);
            if (agreeEula)
            {
                Assert.Equal(0, Run("eula", "--agree").ExitCode);
            }
        }

        public string Root { get; }

        public string DevicesPath { get; }

        /// <summary>
        /// Derived by swapping the tests/SettingCommand.Tests segment of the test output path for
        /// src, so root/tests/SettingCommand.Tests/bin/Debug/ becomes root/src/bin/Debug/.
        /// </summary>
        public string Program { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory.Replace(System.IO.Path.Combine("tests", "SettingCommand.Tests"), "src"),
                                                                     "SettingCommand.dll");

        public string Path(string name) => System.IO.Path.Combine(Root, name);

        /// <summary>
        /// Runs a copy of the program whose config sets the key to the value, so that the change reaches no other test.
        /// </summary>
        public void SetConfig(string key, string value)
        {
            var copy = Directory.CreateDirectory(Path("program")).FullName;
            foreach (var file in Directory.GetFiles(System.IO.Path.GetDirectoryName(Program)))
            {
                File.Copy(file, System.IO.Path.Combine(copy, System.IO.Path.GetFileName(file)));
            }

            var config = System.IO.Path.Combine(copy, "SettingCommand.dll.config");
            // Only an existing key="…" value="…" pair is rewritten; if the key is absent the
            // config stays unchanged.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), $"key=\"{key}\" value=\"[^\"]*\"", $"key=\"{key}\" value=\"{value}\""));
            Program = System.IO.Path.Combine(copy, "SettingCommand.dll");
        }

        public string Write(string name, string contents)
        {
            var path = Path(name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, contents);
            return path;
        }

        public JArray Devices() => JArray.Parse(File.ReadAllText(DevicesPath));

        /// <summary>
        /// First throws InvalidOperationException when no device has that Ip.
        /// </summary>
        public JObject Device(string ip) => (JObject)Devices().First(d => (string)d["Ip"] == ip);

        public void ChangeDevice(string ip, Action<JObject> change)
        {
            var devices = Devices();
            change((JObject)devices.First(d => (string)d["Ip"] == ip));
            // The whole array is written back as indented JSON, replacing the file's earlier
            // formatting.
            File.WriteAllText(DevicesPath, devices.ToString());
        }

        public (int ExitCode, string Output) Run(params string[] args) => RunWithInput(null, args);

        public (int ExitCode, string Output) RunWithInput(string input, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = Root
            };
            start.ArgumentList.Add(Program);
            args.ToList().ForEach(start.ArgumentList.Add);
            start.Environment["XDG_DATA_HOME"] = Path("xdg");
            start.Environment["UMBRELLA_DEVICES"] = DevicesPath;
            using var process = Process.Start(start);
            if (input != null)
            {
                process.StandardInput.Write(input);
            }

            // Closing stdin even without input lets a program that reads input see end of stream
            // instead of waiting.
            process.StandardInput.Close();
            // Stderr is read asynchronously while stdout is read to the end, so neither full pipe
            // blocks the child; the returned text is stdout followed by stderr, not interleaved.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "the program did not end");
            return (process.ExitCode, output + error.Result);
        }

        public void Dispose() => Directory.Delete(Root, true);

        private static string FindRepositoryRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // If no ancestor holds src/SettingCommand.csproj, directory becomes null and the next
            // check throws NullReferenceException.
            while (!File.Exists(System.IO.Path.Combine(directory.FullName, "src", "SettingCommand.csproj")))
            {
                directory = directory.Parent;
            }

            return directory.FullName;
        }
    }
}
