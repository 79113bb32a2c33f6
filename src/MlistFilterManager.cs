/*
 * Reads the PJL and PCL filter names of every device listed in a CSV profile and writes one result
 * row per profile. MlistFilterProfileManager builds MlistFilterProfile objects from the CSV rows.
 * MlistFilterManager.Execute finds each profile's device, builds a filter message or a
 * not-supported note, stores it as the profile's result detail and notifies the final state. Its
 * OnNotify logs each state and sets HasError on any state other than SUCCESS and PROCESSING. It
 * also writes the profile to the result file when a writer is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    class MlistFilterManager : McommonManager
    {
        protected override bool IsSpecifiedOutputDir(IMultiCommonOption opt)
        {
            return false;
        }

        /// <summary>
        /// Profiles whose device search fails are notified only as PROCESSING here and are left out
        /// of the per-device loop.
        /// </summary>
        internal void Execute(List<MlistFilterProfile> profiles)
        {
            if (profiles == null)
                throw new ArgumentNullException(nameof(profiles));

            var devicePairs = new List<(McommonProfile, DeviceData)>();
            profiles.ForEach(profile =>
            {
                OnNotify(profile, Umbrella.Common.Data.Result.CallbackResult.PROCESSING);

                var deviceResult = SearchDevice(profile, Program.configuration);
                var device = deviceResult.Item2.Item1;
                if (deviceResult.Item1)
                {
                    devicePairs.Add((profile, device));
                }
            });

            //台数以上に端末をさばけないので終了
            ExitIfDuplicateDevices(devicePairs.Select(pair => pair.Item2));

            foreach (var pair in devicePairs)
            {
                string message;
                var callback = new Umbrella.Common.Data.Result.UmbrellaCallbackResult { MachineId = pair.Item2.MachineId };

                //非対応機種の処理
                if (!pair.Item2.PjlFilterSupport || !pair.Item2.PclFilterSupport)
                {
                    // Either filter type lacking support makes the whole device NOT_SUPPORT, so
                    // the default branch of OnNotify sets HasError for it.
                    message = "Not supported";
                    callback.Result = Umbrella.Common.Data.Result.CallbackResult.NOT_SUPPORT;
                }
                else
                {
                    message = string.IsNullOrEmpty(pair.Item2.PjlFilterName) ? "PJL: No filter applied, " : $"PJL: {pair.Item2.PjlFilterName}, ";
                    message += string.IsNullOrEmpty(pair.Item2.PclFilterName) ? "PCL: No filter applied" : $"PCL: {pair.Item2.PclFilterName}";
                    callback.Result = Umbrella.Common.Data.Result.CallbackResult.SUCCESS;
                }

                // Picks the first pair sharing this MachineId, which is the current pair unless an
                // earlier pair has the same id.
                McommonProfile targetProfile = devicePairs.Where(other => pair.Item2.MachineId == other.Item2.MachineId).First().Item1;
                targetProfile.ResultObject.ResultDetail = message;
                // The state repeats the support test above: SUCCESS when both PJL and PCL are
                // supported, NOT_SUPPORT otherwise.
                OnNotify(targetProfile, pair.Item2.PjlFilterSupport && pair.Item2.PclFilterSupport ? Umbrella.Common.Data.Result.CallbackResult.SUCCESS : Umbrella.Common.Data.Result.CallbackResult.NOT_SUPPORT);
            }
        }

        protected void OnNotify(McommonProfile profile, Umbrella.Common.Data.Result.CallbackResult result, bool isRecordTime = true)
        {
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));
            // PROCESSING returns before the result file is written, so each profile gets a row
            // only for its final state. Any state other than SUCCESS or PROCESSING logs the result
            // detail instead of the state name and sets HasError.
            switch (result)
            {
                case Umbrella.Common.Data.Result.CallbackResult.SUCCESS:
                    Program.logger.WriteLine($"State: {result} - {profile}", true);
                    profile.OnNotify(result, isRecordTime);
                    break;
                case Umbrella.Common.Data.Result.CallbackResult.PROCESSING:
                    Program.logger.WriteLine($"State: {result} - {profile}", true);
                    profile.OnNotify(result, isRecordTime);
                    return;
                default:
                    Program.logger.WriteLine($"State: {profile.ResultObject.ResultDetail} - {profile}", true);
                    profile.OnNotify(result, isRecordTime);
                    HasError = true;
                    break;
            }

            if (ResultFileWriter != null)
                ResultFileWriter.WriteResult(profile);
        }
    }

    class MlistFilterProfile : McommonProfile
    {
        internal string Password { get; set; } = "";
        internal MlistFilterProfile(string[] values = null) : base(values) { }

        /// <summary>
        /// OnNotifyをオーバーライドするが、ProcessResult（進捗率）はsuper.OnNotifyに任せ、別要素を変更しない
        /// </summary>
        public override bool OnNotify(Umbrella.Common.Data.Result.CallbackResult result, bool isRecordTime)
        {
            // Keeps ResultDetail across the base call: when the base returns false, the saved
            // detail is restored for every result, and every path returns true.
            var detail = ResultObject.ResultDetail;
            if (base.OnNotify(result, isRecordTime))
                return true;
            ResultObject.ResultDetail = detail;
            return true;
        }
    }

    internal class MlistFilterProfileManager : McommonProfileManager
    {
        /// <summary>
        /// The null-conditional access passes a null path and password to the base when option is
        /// null.
        /// </summary>
        internal MlistFilterProfileManager(Umbrella.Common.Deployment.IMultiCommonOptionExceptResultFilePath option, string delim) : base(option?.ProfileFilePath, option?.ProfilePassword, delim) { }

        protected override List<DeployProfileHeader> RequiredHeaders => new List<DeployProfileHeader>
        {
            DeployProfileHeader.MACHINE_ID,
            DeployProfileHeader.PROFILE_DIR,
        };

        protected override List<McommonProfile> CreateProfiles(List<string[]> csvs, string profilePath)
        {
            // Same column lookup as the other profile manager: the header row comes first,
            // NODE_NAME falls back to COMPUTER_NAME, and absent columns give empty strings. For
            // example, a header with only NODE_NAME gives IpAddress "" and SerialNumber "" for
            // each row.
            var header = csvs.First();
            var ipAddressIdx = Array.IndexOf(header, DeployProfileHeader.IP_ADDRESS.GetString());
            var nodeNameIdx = Array.IndexOf(header, DeployProfileHeader.NODE_NAME.GetString());
            if (nodeNameIdx == -1)
                nodeNameIdx = Array.IndexOf(header, DeployProfileHeader.COMPUTER_NAME.GetString());
            var serialNumberIdx = Array.IndexOf(header, DeployProfileHeader.SERIAL_NUMBER.GetString());

            var withoutHeaders = csvs.Skip(1);
            var profiles = withoutHeaders.Select(values => new MlistFilterProfile(values)
            {
                IpAddress = ipAddressIdx == -1 ? "" : values[ipAddressIdx],
                NodeName = nodeNameIdx == -1 ? "" : values[nodeNameIdx],
                SerialNumber = serialNumberIdx == -1 ? "" : values[serialNumberIdx],
                ResultObject = new MlistFilterResultObject(),
            }).Select(p => p as McommonProfile);

            return profiles.ToList();
        }
    }

    class MlistFilterResultObject : McommonResultObject { }
}
