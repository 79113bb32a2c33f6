/*
 * Registers the devices listed in profiles with a print registration service. Execute looks up a
 * device for each profile. It drops profiles with no device, and it drops devices without
 * MupSupport after reporting them as NotSupported. It then registers all remaining devices in one
 * asynchronous call, inside a web session scope, and blocks until that call finishes. For each
 * result, the callback finds the matching profile by MachineId, records any registration error and
 * its detail, sets HasError, and writes the profile to the result file. ApplyMupProfile turns a
 * successful result into either "Registered" or an error text.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.PF.Control.Deploy;

namespace SettingCommand
{
    public class ApplyMupManager : McommonManager
    {
        /// <summary>
        /// The delimiter is removed from error details so that detail text cannot split a column in
        /// the result file.
        /// </summary>
        private string _delim;
        
        /// <summary>
        /// Returns false for every option.
        /// </summary>
        protected override bool IsSpecifiedOutputDir(IMultiCommonOption option) => false;

        public ApplyMupManager(string delim)
        {
            _delim = delim;
        }

        public void Execute(List<ApplyMupProfile> applymupProfiles)
        {
            if (applymupProfiles == null)
            {
                throw new ArgumentNullException(nameof(applymupProfiles));
            }

            // ToList runs the deferred Select once, so SearchDevice and the NotSupported
            // notification happen exactly once per profile. Any pair whose second item is null is
            // then filtered out.
            var profiles = applymupProfiles.Select(profile =>
            {
                // When no device is found, this method drops the profile without notifying it.
                var (isFound, (device, fromCache)) = SearchDevice(profile, Program.configuration);
                if (!isFound)
                {
                    return (profile, null);
                }

                if (!device.MupSupport)
                {
                    OnNotify(profile, CallbackResult.NotSupported, true);
                    return (profile, null);
                }

                // The profile's password is copied onto the device before the register profile is
                // built from that device.
                device.DevicePassword = profile.DevicePassword;
                return (profile, new MupRegisterProfile(device, profile.SettingFileData,
                    profile.PackagePassword, fromCache));
            }).Where(s => s.Item2 != null).ToList();
            // Only devices that passed the filtering above are checked for duplicates.
            ExitIfDuplicateDevices(profiles.Select(s => s.Item2.Device));
            using (var cts = new CancellationTokenSource())
            {
                // The session maintainer stays alive until Wait returns, because the whole
                // registration call runs inside this using block.
                using (new PhoenixSessionManager.PhoenixSessionManagerMaintainer(SettingCommunicationMode.Web))
                {
                    new MicrosoftUniversalPrint().RegisterAsync(result =>
                    {
                        var (machineId, mupResult) = result;
                        // The machine id in the result must match one of the registered devices;
                        // if none matches, First throws InvalidOperationException.
                        var profile = profiles.First(s => s.Item2.Device.MachineId == machineId).Item1;

                        var isHaveMupRegistrationError = mupResult.Error != BrMupRegistrationError.None;
                        if (isHaveMupRegistrationError)
                        {
                            if (profile.ResultObject is MupResultObject resultObject)
                            {
                                resultObject.Error = mupResult.Error;
                                // The device is looked up again after registration so that its
                                // MupErrorDetail can be read.
                                var (isFound, (device, fromCache)) =
                                    SearchDevice(profile, Program.configuration);
                                if (isFound)
                                {
                                    // For example, with a "," delimiter, the detail "Auth failed,
                                    // retry" becomes "Auth failed  retry". Carriage returns and
                                    // double quotes are also replaced with spaces.
                                    resultObject.Detail = device.MupErrorDetail.Replace(_delim, " ")
                                        .Replace('\r', ' ').Replace('"', ' ');
                                }
                            }

                            HasError = true;
                        }

                        var deviceResult = mupResult.Result;

                        Program.logger.WriteLine("State: " + (isHaveMupRegistrationError ? "Failed" : deviceResult.ToString()) +
                                                 " - " +
                                                 profile, true);

                        // If the profile's OnNotify returns true, the callback stops here:
                        // deviceResult does not set HasError and nothing is written to the result
                        // file.
                        if (profile.OnNotify(deviceResult, true))
                        {
                            return;
                        }

                        if (deviceResult != CallbackResult.Success)
                        {
                            HasError = true;
                        }

                        // When ResultFileWriter is null, nothing is written for this profile.
                        ResultFileWriter?.WriteResult(profile);
                    }, profiles.Select(s => s.Item2).ToList(), Program.configuration, cts.Token).Wait();
                }
            }
        }
    }

    public class ApplyMupProfile : McommonProfile
    {
        public SettingFileData SettingFileData { get; set; }
        public string DevicePassword { get; set; } = "";
        public string PackagePassword { get; set; } = "";
        /// <summary>
        /// OnNotify tests for this default ApplyMupResultObject when it fills in the result detail.
        /// </summary>
        public override McommonResultObject ResultObject { get; set; } = new ApplyMupResultObject();

        public ApplyMupProfile(string[] values = null) : base(values) { }

        /// <summary>
        /// Returns true only when the base OnNotify does. Otherwise, on Success, it fills in the
        /// detail and returns false, so the caller goes on to write the result.
        /// </summary>
        public override bool OnNotify(CallbackResult result, bool isRecordTime)
        {
            if (base.OnNotify(result, isRecordTime))
            {
                return true;
            }

            if (result != CallbackResult.Success)
            {
                return false;
            }
            
            if (!(ResultObject is ApplyMupResultObject obj))
            {
                return false;
            }

            // No registration error produces the detail "Registered". Any other error sets Result
            // to "Error" and takes the detail from the error string.
            if (obj.Error == BrMupRegistrationError.None)
            {
                ResultObject.ResultDetail = "Registered";
            }
            else
            {
                ResultObject.Result = "Error";
                ResultObject.ResultDetail = obj.GetErrorString();
            }
            return false;
        }
    }
}
