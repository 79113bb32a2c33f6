/*
 * Runs the CpSend command, sending a .cpjl file together with a solution provider id, and only
 * when advanced operation mode is enabled in the configuration. With a profile,
 * McpSendProfileManager builds the rows, McpSendManager prepares a result file from the profile
 * headers, and then it executes the send for all rows. Without a profile, a file is required and a
 * single searched device receives the data through CryptPjl.SetCryptPjlData, with a DeployKey
 * password replacing the device password when one opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.CryptPjl;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.Common.Data.Result;
using Umbrella.PF.BusinessLogic.UsbControl;



namespace SettingCommand
{
    /// <summary>
    /// CpSendCommandを実行するクラス
    /// </summary>
    internal class CpSend
    {
        /// <summary>
        /// Returns the process exit code. The profile branch returns from inside its block, and the
        /// rest handles a direct device target.
        /// </summary>
        internal static int Execute(CpSendCommandOptions option)
        {
            new (Func<bool>, string)[] { 
                (()=>option.IsSpecifyingProfile() || option.IsSpecifyingTargetDevice(), "You must specify a target device or profile."),
                (()=>option.SolutionProviderId != null, "Specify the solution provider id for --solutionproviderid."),
                (()=>option.NetworkSettingPath != null, "Specify the path to an network setting file for --networksettingpath.")

            }.ToList().ForEach(e => Program.VerifyOptionsAndExitIfNotEnough(e));
            var configuration = Program.configuration;
            // This mode gate is checked before the profile or device branches, so neither runs
            // while advanced mode is off.
            if (!configuration.SectionOperationMode.AdvancedModeEnable)
            {
                Program.logger.WriteLine("Please enable operation mode in settings file.", isOutputToConsole: true);
                return ExitCode.ToExitCode(AppLayerResult.OpeArgErrorNotSupported);
            }

            // プロファイル指定あり
            if (option.IsSpecifyingProfile())
            {
                // オプションの指定に互換性がない場合は直ちにエラーメッセージを出して終了する
                Program.ExitIfInvalidOption(option);
                McpSendProfileManager profileManager;
                // Any construction failure is reported as NotReadableProfile.
                try
                {
                    profileManager = new McpSendProfileManager(option, CsvDelims.ConvertSubOptionValueToCsvDelimiter(option.CsvDelimiter));
                }
                catch (Exception)
                {
                    return ExitCode.ToExitCode(AppLayerResult.NotReadableProfile);
                }
                // プロファイルフォーマット確認
                var result = profileManager.IsValidProfile(option);
                if (!result.Item1)
                {
                    Program.logger.WriteLine(result.Item2, isOutputToConsole: true);
                    return ExitCode.ToExitCode(AppLayerResult.NotSupportedFileFormat);
                }

                // プロファイルからプロファイルリスト生成
                var (profiles, message) = profileManager.CreateProfiles();
                if (profiles == null)
                {
                    Program.logger.WriteLine(message, isOutputToConsole: true);
                    return ExitCode.ToExitCode(AppLayerResult.NotSupportedFileFormat);
                }
                var mprofiles = profiles.Select(p => p as McpSendProfile).ToList();

                bool isError;
                using (var manager = new McpSendManager())
                {
                    // The result file is prepared before any send. A failure returns from inside
                    // the using block, so the manager is still disposed.
                    var (isSuccess, messages) = manager.PrepareResultFile(option, profileManager.GetProfileHeaders());
                    if (!isSuccess)
                    {
                        messages.ForEach(m => Program.logger.WriteLine(m, isOutputToConsole: true));
                        return ExitCode.ToExitCode(AppLayerResult.NotWritableResultPath);
                    }
                    // Sends to every profile row with the single solution provider id from the
                    // options.
                    manager.Execute(mprofiles, option.SolutionProviderId);
                    isError = manager.HasError;
                }
                Program.logger.WriteLine("Result: " + (isError ? "Error" : "Done"), isOutputToConsole: true);
                return ExitCode.ToExitCode(isError ? AppLayerResult.Error : AppLayerResult.OK);
            }

            //コマンド指定の場合

            // ファイルが未指定の場合終了する
            Program.VerifyOptionsAndExitIfNotEnough((() => option.IsSpecifyingSettingFile(), "Specify the file whose extension is .cpjl for --file."));

            //暗号化したパスワードの取得
            DeployKey deployKey = DeployKey.Open(option);

            //装置の検索
            (DeviceData device, bool fromCache) = Program.SearchDeviceAndExitIfFailed(option, configuration);
            //暗号化したパスワードを上書きする
            if (deployKey != null)
            {
                // The DeployKey password overrides the password found by the device search.
                device.DevicePassword = deployKey.DevicePassword;
            }
            List<DeviceData> devices = new List<DeviceData>() { device };
            // The token is passed to the send but never cancelled here, and its source is disposed
            // after the result is read.
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                var snmpConfig = configuration.SectionSnmp.ConvertToSnmpConfig();
                // fromCache from the device search is passed through, and each callback state is
                // echoed to the console.
                var task = CryptPjl.SetCryptPjlData(umbrellaCallbackResult =>
                {
                    Program.logger.WriteLine("State: " + umbrellaCallbackResult.Result.ToString(), isOutputToConsole: true);
                }, devices, option.FilePath, option.SolutionProviderId, snmpConfig, cancellationTokenSource.Token, fromCache, writeTotalCycle: 1000 /*1 Mで固定したい*/);
                //後処理
                Program.PostProcess(task.Result[0]);

                // task.Result blocks until the send ends, and the status write is skipped only
                // when the result is OK_WarningOccurred.
                if (task.Result[0].Result != CallbackResult.OK_WarningOccurred)
                {
                    PjlUtil.ExecuteWriteStatus(device, Umbrella.Common.Data.Log.LogCategory.CryptPjl);
                }
            }

            // The direct-device branch returns ExitCode.Success whatever result task.Result[0]
            // holds.
            return ExitCode.Success;
        }
    }
}
