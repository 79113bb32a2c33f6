/*
 * Lists the PJL and PCL filter names of printing devices, either for each device row of a CSV
 * profile or for one device named on the command line. In profile mode, MlistFilterProfileManager
 * checks and parses the profile, and MlistFilterManager opens the result file and then works
 * through every profile; the manager's error flag picks the exit code. In single-device mode the
 * device record found by search is read directly, and its text and callback go to the logger or to
 * Program.PostProcess.
 */
using System;
using System.Linq;
using Umbrella.Common.Data.Device;

namespace SettingCommand
{
    class ListFilter
    {
        /// <summary>
        /// Returns a process exit code; profile mode takes precedence when both a profile and a
        /// target device are given.
        /// </summary>
        internal static int Execute(Umbrella.Common.Deployment.ListFilterCommandOptions option)
        {
            //profileを指定しているか、device指定をしているか
            new (Func<bool> verify, string message)[]
            {
                (() => option.IsSpecifyingProfile() || option.IsSpecifyingTargetDevice(), "You must specify a target device or profile."),
            }.ToList().ForEach(Program.VerifyOptionsAndExitIfNotEnough);

            var configuration = Program.configuration;

            if (option.IsSpecifyingProfile())
            {
                Program.ExitIfInvalidOption(option);
                //ざっくりとしたCsvParseチェック
                var profileManager = new MlistFilterProfileManager(option, CsvDelims.ConvertSubOptionValueToCsvDelimiter(option.CsvDelimiter));
                // Builds the manager with the delimiter converted from the option, then runs a
                // rough CSV check; a failed check is logged and ends with the warning exit code
                // rather than a failure code.
                var verifyProfileResult = profileManager.IsValidProfile(null);
                if (!verifyProfileResult.Item1)
                {
                    Program.logger.WriteLine(verifyProfileResult.Item2, true);
                    return Umbrella.Common.Deployment.ExitCode.ToExitCode(Umbrella.Common.Deployment.AppLayerResult.DEPLOY_OK_WARNING_EXISTS);
                }

                var profilesResult = profileManager.CreateProfiles(false);
                var profiles = profilesResult.Item1;
                var profileErrorStr = profilesResult.Item2;
                if (profiles == null)
                {
                    Program.logger.WriteLine(profileErrorStr, true);
                    return Umbrella.Common.Deployment.ExitCode.ToExitCode(Umbrella.Common.Deployment.AppLayerResult.DEPLOY_OK_WARNING_EXISTS);
                }

                // The as cast gives null for any profile that is not a MlistFilterProfile.
                var listFilterProfiles = profiles.Select(p => p as MlistFilterProfile).ToList();

                bool hasErrorOccurred;
                // The result file must be prepared with the profile headers before Execute, since
                // each final-state notification writes a row to it; HasError is read inside the
                // using block, before the manager is disposed.
                using (var manager = new MlistFilterManager())
                {
                    var resultFilePreparationResult = manager.PrepareResultFile(option, profileManager.GetProfileHeaders());
                    var isFileOpened = resultFilePreparationResult.Item1;
                    var errorStrs = resultFilePreparationResult.Item2;
                    if (!isFileOpened)
                    {
                        errorStrs.ForEach(m => Program.logger.WriteLine(m, true));
                        return Umbrella.Common.Deployment.ExitCode.ToExitCode(Umbrella.Common.Deployment.AppLayerResult.DEPLOY_FAILED_RESULT_FILE_OPEN);
                    }

                    manager.Execute(listFilterProfiles);
                    hasErrorOccurred = manager.HasError;
                }

                Program.logger.WriteLine("Result: " + (hasErrorOccurred ? "Error" : "Done"), true);
                return Umbrella.Common.Deployment.ExitCode.ToExitCode(hasErrorOccurred ? Umbrella.Common.Deployment.AppLayerResult.DEPLOY_FAILED : Umbrella.Common.Deployment.AppLayerResult.SUCCESS);
            }
            else
            {
                Program.VerifyOptionsAndExitIfNotEnough((() => true, "Specify the file whose extension is .cpjl for --file."));

                var searchResult = Program.SearchDeviceAndExitIfFailed(option, configuration);

                DeviceData targetDevice = searchResult.Item1;

                var callback = new Umbrella.Common.Data.Result.UmbrellaCallbackResult { MachineId = targetDevice.MachineId };

                string message;

                // A device missing either PJL or PCL filter support is reported as NOT_SUPPORT yet
                // still exits with Success, unlike profile mode, where NOT_SUPPORT sets HasError
                // and leads to DEPLOY_FAILED.
                if (!targetDevice.PjlFilterSupport || !targetDevice.PclFilterSupport)
                {
                    message = "Not supported";
                    callback.Result = Umbrella.Common.Data.Result.CallbackResult.NOT_SUPPORT;
                    Program.PostProcess(callback, message);
                    return Umbrella.Common.Deployment.ExitCode.Success;
                }

                // For example, PjlFilterName "A" and an empty PclFilterName give "PJL: A, PCL: No
                // filter applied".
                message = string.IsNullOrEmpty(targetDevice.PjlFilterName) ? "PJL: No filter applied, " : $"PJL: {targetDevice.PjlFilterName}, ";
                message += string.IsNullOrEmpty(targetDevice.PclFilterName) ? "PCL: No filter applied" : $"PCL: {targetDevice.PclFilterName}";
                callback.Result = Umbrella.Common.Data.Result.CallbackResult.SUCCESS;

                Program.logger.WriteLine(message, true);
                // The message is logged here and PostProcess gets null, whereas the unsupported
                // branch passes its message to PostProcess instead of logging it.
                Program.PostProcess(callback, null);
                return Umbrella.Common.Deployment.ExitCode.Success;
            }
        }
    }
}
