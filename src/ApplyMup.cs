/*
 * Runs the apply command from start to finish and turns the outcome into a process exit code. It
 * checks the options, opens the profile file with the chosen CSV delimiter, validates the profiles
 * and builds them, and prepares the result file. It then passes the profiles to ApplyMupManager.
 * If a stage fails, it logs the problem and returns that stage's own result code, and no later
 * stage runs.
 */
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
            // The same delimiter goes to both the profile manager and ApplyMupManager, so the
            // profile file and the result file use one separator.
            var csvDelim = CsvDelims.ConvertSubOptionValueToCsvDelimiter(option.CsvDelimiter);

            ApplyMupProfileManager profileManager;
            // If constructing the profile manager throws any exception, the method returns
            // ProfileOpenError and logs nothing about the exception.
            try
            {
                profileManager = new ApplyMupProfileManager(option, csvDelim);
            }
            catch (Exception)
            {
                return ExitCode.ToExitCode(AppLayerResult.ProfileOpenError);
            }

            var (result, resultMessage) = profileManager.IsValidProfile(option);
            if (!result)
            {
                Program.logger.WriteLine(resultMessage, true);
                return ExitCode.ToExitCode(AppLayerResult.InvalidProfile);
            }

            // A null profile list means failure, and errorMessage then explains why.
            var (applymupProfiles, errorMessage) = profileManager.CreateProfiles(false);
            if (applymupProfiles == null)
            {
                logger.WriteLine(errorMessage, true);
                return ExitCode.ToExitCode(AppLayerResult.InvalidProfile);
            }

            var profileList = applymupProfiles.Select(p => p as ApplyMupProfile).ToList();
            var hasError = false;
            // The using block disposes the manager on every exit path, including the early
            // ResultFileError return.
            using (var manager = new ApplyMupManager(csvDelim))
            {
                var (isSuccess, errors) =
                    manager.PrepareResultFile(option, profileManager.GetProfileHeaders());
                if (!isSuccess)
                {
                    errors.ForEach(m => { logger.WriteLine(m, true); });
                    return ExitCode.ToExitCode(AppLayerResult.ResultFileError);
                }

                manager.Execute(profileList);

                // HasError is read inside the using block, before the manager is disposed.
                hasError = manager.HasError;
            }

            logger.WriteLine("Result: " + (hasError ? "Error" : "Done"), true);
            // If any single profile records an error, the whole run returns RuntimeError, even
            // when other devices succeeded.
            return ExitCode.ToExitCode(hasError ? AppLayerResult.RuntimeError : AppLayerResult.Success);
        }
    }
}
