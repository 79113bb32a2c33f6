/*
 * Runs the activate command: it checks the options, makes sure the result folder can be written,
 * and then takes one of two paths. With a profile, MactivateProfileManager turns a CSV profile
 * into one MactivateProfile per data row. Every row must name the same license file.
 * MactivateManager then searches each row's device, gives it the row's password and activates all
 * found devices from that one file path. Without a profile, a license code is required and a
 * single searched device is activated with it, using a DeployKey password when one opens. Each
 * outcome is mapped to a process exit code through ExitCode.ToExitCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.Common.Data.Result;
using Umbrella.PF.BusinessLogic.LightSolution;
using Umbrella.PF.BusinessLogic.UsbControl;


namespace SettingCommand
{
    /// <summary>
    /// ActivateCommandを実行するクラス
    /// </summary>
    internal class Activate
    {
        /// <summary>
        /// Returns the process exit code. The profile branch returns from inside its own block, so
        /// the code after it only runs for a direct device target.
        /// </summary>
        internal static int Execute(ActivateCommandOptions option)
        {
            // Each predicate and message pair goes to Program.VerifyOptionsAndExitIfNotEnough in
            // order, so the target, result path and network setting checks come before any file or
            // device work.
            new (Func<bool>, string)[] {
                (()=>option.IsSpecifyingProfile() || option.IsSpecifyingTargetDevice(), "You must specify a target device or profile."),
                (()=>option.ActivateResult != null, "Specify path to a result file for --activateresult."),
                (()=>option.NetworkSettingPath != null, "Specify the path to an network setting file for --networksettingpath.")
            }.ToList().ForEach(e => Program.VerifyOptionsAndExitIfNotEnough(e));
            //結果出力フォルダへの書き込み権限チェック
            if (!checkWritePermission(option.ActivateResult))
            {
                // A folder that cannot be written or created stops the command here, before any
                // profile is read or device searched.
                return ExitCode.ToExitCode(CallbackResult.MopyLicense);
            }

            // The shared configuration is used below both for the device search and for the
            // activation call.
            ConfigurationControl configuration = Program.configuration;

            // プロファイル指定あり
            if (option.IsSpecifyingProfile())
            {
                Program.ExitIfInvalidOption(option);

                // プロファイル管理クラス生成
                MactivateProfileManager profileManager;
                // Any exception from constructing the profile manager, such as an unreadable
                // profile file, is reported only as NotReadableProfile.
                try
                {
                    profileManager = new MactivateProfileManager(option, CsvDelims.ConvertSubOptionValueToCsvDelimiter(option.CsvDelimiter));
                }
                catch (Exception)
                {
                    return ExitCode.ToExitCode(AppLayerResult.NotReadableProfile);
                }

                // プロファイルフォーマット確認
                var result = profileManager.IsValidProfile(option);
                // Item1 is the validity flag and Item2 the message that is logged when the profile
                // format is rejected.
                if (!result.Item1)
                {
                    Program.logger.WriteLine(result.Item2, isOutputToConsole: true);
                    return ExitCode.ToExitCode(AppLayerResult.NotSupportedFileFormat);
                }

                // プロファイルからプロファイルリスト生成
                var (profiles, message) = profileManager.CreateProfiles();
                // A null list signals that rows could not be built, and the accompanying message
                // explains why.
                if (profiles == null)
                {
                    Program.logger.WriteLine(message, isOutputToConsole: true);
                    return ExitCode.ToExitCode(AppLayerResult.NotSupportedFileFormat);
                }
                // The as-cast works because the CreateProfiles override below builds only
                // MactivateProfile rows.
                var mprofiles = profiles.Select(p => p as MactivateProfile).ToList();

                // ライセンスファイルパスが複数種類存在する場合はエラー
                if (mprofiles.Select(p => p.LicenseFile).Distinct().Count() > 1)
                {
                    // MactivateManager.Execute takes a single license file path, so rows naming,
                    // for example, "a.lic" and "b.lic" give a distinct count of 2 and are rejected
                    // here.
                    Program.logger.WriteLine("The profile you specified is incorrect format. The \"File Path\" column's values must be the same.", isOutputToConsole: true);
                    return ExitCode.ToExitCode(AppLayerResult.NotSupportedFileFormat);
                }
                bool isError;
                // HasError is read inside the using block, before the manager is disposed.
                using (var manager = new MactivateManager())
                {
                    // The path comes from the first row, which the distinct check above makes
                    // equal to every row's path; an empty list passes null.
                    manager.Execute(mprofiles, mprofiles.FirstOrDefault()?.LicenseFile, option.ActivateResult);
                    isError = manager.HasError;
                }
                Program.logger.WriteLine("Result: " + (isError ? "Error" : "Done"), isOutputToConsole: true);
                return ExitCode.ToExitCode(isError ? AppLayerResult.Error : AppLayerResult.OK);
            }

            //ライトソリューションアクティベート
            Program.VerifyOptionsAndExitIfNotEnough(
                (() => option.LicenseCode != null, "Specify the license code to activate the solution license for --licensecode."));

            //暗号化したパスワードの取得
            DeployKey deployKey = DeployKey.Open(option);

            //装置の検索
            (DeviceData device, _) = Program.SearchDeviceAndExitIfFailed(option, configuration);
            // When a DeployKey opens, its password replaces whatever password the device search
            // produced.
            if (deployKey != null)
            {
                device.DevicePassword = deployKey.DevicePassword;
            }

            //サブロジック取得
            var lightSolutionMain = Program.GetLightSolutionMain();

            // The lists hold exactly one device and one license code, and each callback state is
            // echoed to the console.
            var task = lightSolutionMain.DoLightSolutionActivateWithCodeListAsync(umbrellaCallbackResult =>
            {
                Program.logger.WriteLine("State: " + umbrellaCallbackResult.Result.ToString(), isOutputToConsole: true);
            }, new List<DeviceData>() { device }, new List<string> { option.LicenseCode }, configuration, option.ActivateResult, null, is_run_from_command:  true);

            //後処理
            Program.PostProcess(task.Result[0]);

            // task.Result blocks until activation finishes, and index 0 is the only device; the
            // status write is skipped only when the result is OK_WarningOccurred.
            if (task.Result[0].Result != CallbackResult.OK_WarningOccurred)
            {
                PjlUtil.ExecuteWriteStatus(device, Umbrella.Common.Data.Log.LogCategory.SolutionLicense);
            }

            // This branch returns ExitCode.Success whatever result task.Result[0] holds.
            return ExitCode.Success;
        }

        /// <summary>
        /// 活性化結果を出力するフォルダへの書き込み権限
        /// </summary>
        /// <param name="path">パス</param>
        /// <returns>true:書き込み可, false:書き込み不可</returns>
        static bool checkWritePermission(string path)
        {
            // An existing folder is probed by creating and deleting a file with a random name,
            // while a missing folder is created. Any exception is printed and turns into false.
            try
            {
                if (Directory.Exists(path))
                {
                    string file;
                    do
                    {
                        // New random names are drawn until one does not exist, so the probe never
                        // overwrites or deletes an existing file.
                        file = Path.Combine(path, Path.GetRandomFileName());
                    } while (File.Exists(file));
                    File.Create(file).Close();
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
                else
                {
                    Directory.CreateDirectory(path);
                }

                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Result: Error" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Activates the devices listed in profile rows from one license file path, reporting each
        /// device's result back to its row.
        /// </summary>
        internal class MactivateManager : McommonManager
        {
            /// <summary>
            /// Returns false for every option passed in.
            /// </summary>
            protected override bool IsSpecifiedOutputDir(IMultiCommonOption opt)
            {
                return false;
            }

            /// <summary>
            /// A null profile list throws ArgumentNullException, while an empty one yields an empty
            /// device list.
            /// </summary>
            internal void Execute(List<MactivateProfile> profiles, string activateFilePath, string activateResultFolderPath)
            {
                if (profiles == null)
                {
                    throw new ArgumentNullException(nameof(profiles));
                }
                var pairs = new List<(McommonProfile Profile, DeviceData Device)>();
                profiles.ForEach(profile =>
                {
                    // Rows whose device is not found are skipped, so they never enter pairs or the
                    // activation call.
                    var (isFindDevice, deviceAndFromCache) = SearchDevice(profile, Program.configuration);
                    DeviceData device = deviceAndFromCache.device;
                    if (!isFindDevice)
                    {
                        return;
                    }

                    // The row's password replaces the device's password before activation.
                    device.DevicePassword = profile.Password;
                    pairs.Add((profile, device));
                });
                //装置情報のみのリストを作る
                List<DeviceData> devices = pairs.Select(p => p.Device).ToList();

                //複数台検索可の場合にMACアドレスで重複の装置がリストに残ってしまうことがあるのでそのチェック
                McommonManager.ExitIfDuplicateDevices(devices);

                var lightSolutionMain = Program.GetLightSolutionMain();

                var task = lightSolutionMain.DoLightSolutionActivateWithCodePathAsync(result =>
                {
                    // Each result is matched back to its row by MachineId. First throws if no
                    // paired device has that MachineId.
                    OnNotify(pairs.First(p => result.MachineId == p.Device.MachineId).Profile, result.Result);
                }, devices, activateFilePath, Program.configuration, activateResultFolderPath, null, is_run_from_command: true);
                // Waits for the asynchronous activation, so results are notified before Execute
                // returns and the caller reads HasError.
                task.Wait();
            }
        }
        /// <summary>
        /// Reads activate profiles, requiring Password and FilePath columns and applying any
        /// DeployKey password to every row.
        /// </summary>
        internal class MactivateProfileManager : McommonProfileManager
        {
            /// <summary>
            /// Kept so CreateProfiles can open the DeployKey from the same options.
            /// </summary>
            private ActivateCommandOptions _option;

            internal MactivateProfileManager(ActivateCommandOptions option, string delim) : base(option?.ProfileFilePath, option?.ProfilePassword, delim)
            {
                _option = option;
            }

            /// <summary>
            /// A new list is built on each read.
            /// </summary>
            protected override List<DeployProfileHeader> RequiredHeaders
            {
                get => new List<DeployProfileHeader> {
                    DeployProfileHeader.Password, 
                    DeployProfileHeader.FilePath
                };
            }


            /// <summary>
            /// プロファイルからプロファイルリスト生成
            /// </summary>
            /// <returns>プロファイルリスト</returns>
            protected override List<McommonProfile> CreateProfiles(List<string[]> csvs, string profilePath)
            {
                // The first CSV row is the header, and its column positions are looked up by
                // header text.
                var header = csvs.First();
                // IndexOf gives -1 for an absent column, and absent columns become empty strings
                // in each row below.
                int ipAddressIdx = Array.IndexOf(header, DeployProfileHeader.Ip.GetString());
                //ノード名+スキャンモードなしの場合の考慮
                int nodeNameIdx = Array.IndexOf(header, DeployProfileHeader.NodeName.GetString());
                // When the plain node name header is missing, the scan-mode node name header is
                // used instead.
                if (nodeNameIdx == -1)
                {
                    nodeNameIdx = Array.IndexOf(header, DeployProfileHeader.NodeNameForScan.GetString());
                }
                int serialNumberIdx = Array.IndexOf(header, DeployProfileHeader.SerialNumber.GetString());
                int passwordIdx = Array.IndexOf(header, DeployProfileHeader.Password.GetString());
                int filePathIdx = Array.IndexOf(header, DeployProfileHeader.FilePath.GetString());
                //暗号化したパスワードの取得
                DeployKey deployKey = DeployKey.Open(_option);

                // Skip(1) drops the header row. For example, a header plus three rows yields three
                // profiles.
                return csvs.Skip(1).Select(values =>
                {
                    // A DeployKey password, when present, is given to every row and ignores the
                    // Password column; otherwise that column's value is used, or "" if it is
                    // absent.
                    var profile = new MactivateProfile(values)
                    {
                        IpAddress = ipAddressIdx == -1 ? "" : values[ipAddressIdx],
                        NodeName = nodeNameIdx == -1 ? "" : values[nodeNameIdx],
                        SerialNumber = serialNumberIdx == -1 ? "" : values[serialNumberIdx],
                        LicenseFile = filePathIdx == -1 ? "" : values[filePathIdx],
                        Password = deployKey?.DevicePassword ?? (passwordIdx == -1 ? "" : values[passwordIdx]),
                        ResultObject = new MactivateResultObject()
                    };
                    return profile;
                }).Select(p => p as McommonProfile).ToList();
            }
        }
        /// <summary>
        /// ActivateCommandのプロファイル1行分
        /// </summary>
        internal class MactivateProfile : McommonProfile
        {
            /// <summary>
            /// Empty by default, so rows built without values carry "" rather than null.
            /// </summary>
            internal string Password { get; set; } = "";
            internal string LicenseFile { get; set; } = "";

            internal MactivateProfile(string[] values = null) : base(values)
            {
            }
        }
        /// <summary>
        /// Adds nothing to McommonResultObject; it gives each activate row its own result instance.
        /// </summary>
        internal class MactivateResultObject : McommonResultObject
        {
            public MactivateResultObject() : base()
            {
            }
        }
    }
}
