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
            new (System.Func<bool>, string)[]{
                (() => option.IsSpecifyingProfile() || option.IsSpecifyingTargetDevice(),
                "You must specify a target device or profile."),
            }
            .ToList()
            .ForEach(e => Program.VerifyOptionsAndExitIfNotEnough(e)
            );

            var cc = Program.configuration;
            var islockop = option is CustomUILockCommandOptions;

            if (option.IsSpecifyingProfile())
            {
                Program.ExitIfInvalidOption(option);

                McuiLockUnlockProfileManager m;
                try
                {
                    m = new McuiLockUnlockProfileManager(option,
                        CsvDelims.ConvertSubOptionValueToCsvDelimiter(option.CsvDelimiter));
                }
                catch (System.Exception)
                {
                    return ExitCode.ToExitCode(AppLayerResult.ErrInvalidFormatCsvFile);
                }
                (bool result, string errorString) = m.IsValidProfile(option);
                if (!result)
                {
                    Program.logger.WriteLine(errorString);
                    return ExitCode.ToExitCode(AppLayerResult.ErrArgumentValue);
                }

                (var profiles, var errorMessage) = m.CreateProfiles(false);
                if (profiles == null)
                {
                    Program.logger.WriteLine(errorMessage);
                    return ExitCode.ToExitCode(AppLayerResult.ErrArgumentValue);
                }

                var mupProfiles = profiles.Select(p => p as McuiLockUnlockProfile).ToList();
                bool err;
                using (McuiLockUnlockManager m1 = new McuiLockUnlockManager())
                {
                    (bool resultPrepare, var resultErrorMessage) = m1.PrepareResultFile(option, m.GetProfileHeaders());
                    if (!resultPrepare)
                    {
                        resultErrorMessage.ForEach(message => Program.logger.WriteLine(message));
                        return ExitCode.ToExitCode(AppLayerResult.ErrResultCsvFileCreate);
                    }

                    m1.Execute(mupProfiles, islockop);

                    err = m1.HasError;
                }

                Program.logger.WriteLine("Result: " + (err ? "Error" : "Done"));

                return ExitCode.ToExitCode(err ? AppLayerResult.ErrPartially : AppLayerResult.Success);
            }

            Program.VerifyOptionsAndExitIfNotEnough((() => option.CuiLockPassword != null,
            "Specify the password to turn on/off the Custom UI data write protection for --cuilockpassword."));

            var k = DeployKey.Open(option);

            var (nd, on) = Program.SearchDeviceAndExitIfFailed(option, cc);
            if (k != null)
            {
                nd.DevicePassword = k.DevicePassword;
            }

            var ds = new System.Collections.Generic.List<Umbrella.Common.Data.Device.DeviceData>();
            ds.Add(nd);

            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                var c = CustomUiDeploy.SetCustomUiDataWriteLock(
                     umbrellaCallbackResult =>
                     {
                         Program.logger.WriteLine("State: " + umbrellaCallbackResult.Result.ToString());
                     }, ds, islockop, option.CuiLockPassword,
                     false,
                     cc.SectionSnmp.ConvertToSnmpConfig(), cts.Token, on, processTimeout: 30);


                Program.PostProcess(c.Result[0], null);
                if (c.Result[0].Result != Umbrella.Common.Data.Result.CallbackResult.AuthError)
                {
                    PjlUtil.ExecuteWriteStatus(nd, Umbrella.Common.Data.Log.LogCategory.LevelInfo);
                }
            }

            return 0;
        }
    }
}
