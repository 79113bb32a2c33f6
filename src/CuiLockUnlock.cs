/*
 * Runs the Custom UI lock or unlock command, choosing lock when the options are of the lock
 * subtype. With a profile it handles a batch through McuiLockUnlockManager and a result file, in
 * the same order as the other profile commands. Without one it requires a password and searches
 * for one device. It then applies a deploy key password if there is one, calls
 * SetCustomUiDataWriteLock directly and logs each state callback.
 */
using System.Linq;
using System.Threading;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.CustomUiDeploy;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.PF.BusinessLogic.UsbControl;

namespace SettingCommand
{
    class CuiLockUnlock
    {
        internal static int Execute(CustomUILockUnlockCommandOptions option)
        {    
            // Each entry pairs a check with the message shown when the check fails; the one entry
            // requires a profile or a target device.
            new (System.Func<bool>, string)[]{
                (() => option.IsSpecifyingProfile() || option.IsSpecifyingTargetDevice(),
                "You must specify a target device or profile."),
            }
            .ToList()
            .ForEach(e => Program.VerifyOptionsAndExitIfNotEnough(e)
            );

            var configuration = Program.configuration;
            // The runtime type of the options decides the action: lock for the lock subtype,
            // unlock otherwise.
            var isLock = option is CustomUILockCommandOptions;

            // When both a profile and a target device are given, the profile branch runs and
            // returns, so the target device is ignored.
            if (option.IsSpecifyingProfile())
            {
                Program.ExitIfInvalidOption(option);

                McuiLockUnlockProfileManager profileManager;
                try
                {
                    profileManager = new McuiLockUnlockProfileManager(option,
                        CsvDelims.ConvertSubOptionValueToCsvDelimiter(option.CsvDelimiter));
                }
                catch (System.Exception)
                {
                    return ExitCode.ToExitCode(AppLayerResult.ErrInvalidFormatCsvFile);
                }
                (bool result, string errorString) = profileManager.IsValidProfile(option);
                if (!result)
                {
                    Program.logger.WriteLine(errorString);
                    return ExitCode.ToExitCode(AppLayerResult.ErrArgumentValue);
                }

                (var profiles, var errorMessage) = profileManager.CreateProfiles(false);
                if (profiles == null)
                {
                    Program.logger.WriteLine(errorMessage);
                    return ExitCode.ToExitCode(AppLayerResult.ErrArgumentValue);
                }

                var lockUnlockProfiles = profiles.Select(p => p as McuiLockUnlockProfile).ToList();
                bool err;
                using (McuiLockUnlockManager manager = new McuiLockUnlockManager())
                {
                    (bool resultPrepare, var resultErrorMessage) = manager.PrepareResultFile(option, profileManager.GetProfileHeaders());
                    if (!resultPrepare)
                    {
                        resultErrorMessage.ForEach(message => Program.logger.WriteLine(message));
                        return ExitCode.ToExitCode(AppLayerResult.ErrResultCsvFileCreate);
                    }

                    manager.Execute(lockUnlockProfiles, isLock);

                    err = manager.HasError;
                }

                Program.logger.WriteLine("Result: " + (err ? "Error" : "Done"));

                return ExitCode.ToExitCode(err ? AppLayerResult.ErrPartially : AppLayerResult.Success);
            }

            // The password is required only on the single-device path.
            Program.VerifyOptionsAndExitIfNotEnough((() => option.CuiLockPassword != null,
            "Specify the password to turn on/off the Custom UI data write protection for --cuilockpassword."));

            var deployKey = DeployKey.Open(option);

            // fromCache is later passed to SetCustomUiDataWriteLock together with the device.
            var (device, fromCache) = Program.SearchDeviceAndExitIfFailed(option, configuration);
            // A deploy key password replaces the password of the device that was found.
            if (deployKey != null)
            {
                device.DevicePassword = deployKey.DevicePassword;
            }

            // The deploy call takes a list, so the single device is wrapped in one.
            var devices = new System.Collections.Generic.List<Umbrella.Common.Data.Device.DeviceData>();
            devices.Add(device);

            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                var task = CustomUiDeploy.SetCustomUiDataWriteLock(
                     umbrellaCallbackResult =>
                     {
                         Program.logger.WriteLine("State: " + umbrellaCallbackResult.Result.ToString());
                     }, devices, isLock, option.CuiLockPassword,
                     false,
                     configuration.SectionSnmp.ConvertToSnmpConfig(), cts.Token, fromCache, processTimeout: 30);


                // Result blocks until the task finishes; index 0 is the only device in the list.
                Program.PostProcess(task.Result[0], null);
                // The status write is skipped only when the device rejected authentication.
                if (task.Result[0].Result != Umbrella.Common.Data.Result.CallbackResult.AuthError)
                {
                    PjlUtil.ExecuteWriteStatus(device, Umbrella.Common.Data.Log.LogCategory.LevelInfo);
                }
            }

            return ExitCode.Success;
        }
    }
}
