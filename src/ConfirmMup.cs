/*
 * Runs the confirm command, which reads a CSV profile, finds each listed device and records its
 * MUP registration state in a result file. Execute validates the options and the profile, builds
 * ConfirmMupProfile rows and prepares the result file. It then hands the rows to ConfirmMupManager
 * and returns an exit code that tells full success from partial error. The manager first searches
 * for all devices, checks the found set for duplicates, and then copies each device's status,
 * error and detail into its profile. On success, ConfirmMupProfile.OnNotify turns those values
 * into the result detail text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Log;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    class ConfirmMup
    {
        internal static int Execute(ConfirmMupCommandOptions option)
        {
            Program.ExitIfInvalidOption(option);

            var logger = Program.logger;
            ConfirmMupProfileManager profileManager;
            try
            {
                // Any exception from reading the profile is reported as an invalid CSV format,
                // whatever its actual cause.
                profileManager = new ConfirmMupProfileManager(option,
                    CsvDelims.ConvertSubOptionValueToCsvDelimiter(option.CsvDelimiter));
            }
            catch (Exception)
            {
                return ExitCode.ToExitCode(AppLayerResult.ErrInvalidFormatCsvFile);
            }
            (bool result, string errorString) = profileManager.IsValidProfile(null);
            // Validation is called with a null option, so only checks that need no command options
            // can apply here.
            if (!result)
            {
                Program.logger.WriteLine(errorString);
                return ExitCode.ToExitCode(AppLayerResult.ErrArgumentValue);
            }

            (List<McommonProfile> profiles, string errorMessage) = profileManager.CreateProfiles(false);
            // A null list signals failure, and errorMessage then explains why.
            if (profiles == null)
            {
                logger.WriteLine(errorMessage);
                return ExitCode.ToExitCode(AppLayerResult.ErrArgumentValue);
            }

            // Rows are cast back to the concrete type that ConfirmMupManager.Execute takes.
            var mupProfiles = profiles.Select(p => p as ConfirmMupProfile).ToList();
            bool err;
            // HasError is read inside the using block, before the manager is disposed.
            using (var manager = new ConfirmMupManager())
            {
                (bool resultPrepare, List<string> resultErrorMessage) = manager.PrepareResultFile(option, profileManager.GetProfileHeaders());
                if (!resultPrepare)
                {
                    resultErrorMessage.ForEach(message => logger.WriteLine(message));
                    return ExitCode.ToExitCode(AppLayerResult.ErrResultCsvFileCreate);
                }

                manager.Execute(mupProfiles);

                err = manager.HasError;
            }

            logger.WriteLine("Result: " + (err ? "Error" : "Done"));

            // Example: one device failing out of three sets err, so the code is ErrPartially
            // rather than Success.
            return ExitCode.ToExitCode(err ? AppLayerResult.ErrPartially : AppLayerResult.Success);
        }
    }

    public class ConfirmMupManager : McommonManager
    {
        /// <summary>
        /// Reports that no output directory was specified, whatever the option holds.
        /// </summary>
        protected override bool IsSpecifiedOutputDir(IMultiCommonOption option)
        {
            return false;
        }

        /// <summary>
        /// Runs in two passes. The first searches for every device and the second reads the found
        /// devices, so the duplicate check sees the whole batch before any profile gets Processing.
        /// </summary>
        public void Execute(List<ConfirmMupProfile> profiles)
        {
            if (profiles == null)
            {
                throw new ArgumentNullException(nameof(profiles));
            }

            // Holds only profiles whose device was found; the rest get no further notification
            // from this method.
            List<(ConfirmMupProfile, DeviceData)> pairs = new List<(ConfirmMupProfile, DeviceData)>();

            profiles.ForEach(profile =>
            {
                OnNotify(profile,
                    CallbackResult.PreSearch,
                    isRecordTime: true);

                (bool isFound, (DeviceData device, _)) = SearchDevice(profile, Program.configuration);

                if (isFound)
                {
                    pairs.Add((profile, device));
                }
            });

            // Checks the devices gathered in the first pass before any of them is handled.
            ExitIfDuplicateDevices(pairs.Select(pair => pair.Item2));

            pairs.ForEach(pair =>
            {
                var (profile, device) = pair;
                OnNotify(profile,
                    CallbackResult.Processing,
                    isRecordTime: true);

                // Devices without MUP support get NotSupported and keep their default status
                // values.
                if (!device.MupSupport)
                {
                    OnNotify(profile, CallbackResult.NotSupported, isRecordTime: true);
                    return;
                }

                // These setters write through to the profile's ConfirmMupResultObject, which
                // OnNotify later reads.
                profile.Status = device.MupRegistrationStatus;
                profile.Error = device.MupRegistrationError;
                profile.ErrorDetail = device.MupErrorDetail;

                // Success is sent only after status, error and detail are set, because OnNotify
                // builds the detail text from them.
                OnNotify(profile, CallbackResult.Success, isRecordTime: true);
            });
        }
    }

    public class ConfirmMupProfile : McommonProfile
    {
        /// <summary>
        /// A default result object lets the Status, Error and ErrorDetail accessors work even when
        /// no result object is assigned.
        /// </summary>
        public override McommonResultObject ResultObject { get; set; } = new ConfirmMupResultObject();

        public ConfirmMupProfile(string[] values = null) : base(values)
        {
        }

        public BrMupRegistrationStatus Status
        {
            get => (ResultObject as ConfirmMupResultObject).Status;
            set => (ResultObject as ConfirmMupResultObject).Status = value;
        }
        public BrMupRegistrationError Error
        {
            get => (ResultObject as ConfirmMupResultObject).Error;
            set => (ResultObject as ConfirmMupResultObject).Error = value;
        }
        public string ErrorDetail
        {
            get => (ResultObject as ConfirmMupResultObject).ErrorDetail;
            set => (ResultObject as ConfirmMupResultObject).ErrorDetail = value;
        }

        /// <summary>
        /// Lets the base handle the result first, then fills in ResultDetail only for Success.
        /// </summary>
        public override bool OnNotify(CallbackResult result, bool isRecordTime = false)
        {
            // If the base reports the result as handled, no detail text is written.
            if (base.OnNotify(result, isRecordTime))
            {
                return true;
            }

            // Non-success results keep whatever ResultDetail they already have.
            if (result != CallbackResult.Success)
            {
                return true;
            }

            var resultObject = ResultObject as ConfirmMupResultObject;

            // Example: a Registered status gives "Registered"; any other status gives the result
            // object's error string.
            ResultObject.ResultDetail = resultObject.Status == BrMupRegistrationStatus.Registered
                ? "Registered"
                : resultObject.GetErrorString();

            return true;
        }
    }
}
