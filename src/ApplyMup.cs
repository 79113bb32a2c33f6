using System;
using System.Linq;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.PF.Control.Deploy;

namespace SettingCommand
{
    internal class ApplyMup
    {
        internal static int Execute(ApplyMupCommandOptions option)
        {
            Program.ExitIfInvalidOption(option);

            var logger = Program.logger;
            var csvDelim = CsvDelims.ConvertSubOptionValueToCsvDelimiter(option.CsvDelimiter);

            ApplyMupProfileManager manager;
            try
            {
                manager = new ApplyMupProfileManager(option, csvDelim);
            }
            catch (Exception)
            {
                return ExitCode.ToExitCode(AppLayerResult.ProfileOpenError);
            }

            var (result, resultMessage) = manager.IsValidProfile(option);
            if (!result)
            {
                Program.logger.WriteLine(resultMessage, true);
                return ExitCode.ToExitCode(AppLayerResult.InvalidProfile);
            }

            var (applymupProfiles, errorMessage) = manager.CreateProfiles(false);
            if (applymupProfiles == null)
            {
                logger.WriteLine(errorMessage, true);
                return ExitCode.ToExitCode(AppLayerResult.InvalidProfile);
            }

            var profileList = applymupProfiles.Select(p => p as ApplyMupProfile).ToList();
            var hasError = false;
            using (var manager_ = new ApplyMupManager(csvDelim))
            {
                var (isSuccess, errors) =
                    manager_.PrepareResultFile(option, manager.GetProfileHeaders());
                if (!isSuccess)
                {
                    errors.ForEach(m => { logger.WriteLine(m, true); });
                    return ExitCode.ToExitCode(AppLayerResult.ResultFileError);
                }

                manager_.Execute(profileList);

                hasError = manager_.HasError;
            }

            logger.WriteLine("Result: " + (hasError ? "Error" : "Done"), true);
            return ExitCode.ToExitCode(hasError ? AppLayerResult.RuntimeError : AppLayerResult.Success);
        }
    }
}
