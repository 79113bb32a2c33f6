/*
 * Reports which light-solution functions are activated on each device listed in a CSV profile.
 * MlistActiveFuncProfileManager turns the profile rows into MlistActiveFuncProfile objects, each
 * with an MlistActiveFuncResultObject. MlistActiveFuncManager.Execute looks up the devices and
 * queries them in a single batch. It then stores each device's function list as the result detail
 * of its profile and notifies the final state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.PF.BusinessLogic.LightSolution;

namespace SettingCommand
{
    public class MlistActiveFuncManager : McommonManager
    {
        protected override bool IsSpecifiedOutputDir(Umbrella.Common.Deployment.IMultiCommonOption option)
        {
            return false;
        }

        /// <summary>
        /// Both arguments are required; a null in either throws ArgumentNullException before any
        /// profile is notified.
        /// </summary>
        public void Execute(List<MlistActiveFuncProfile> profiles, LightSolutionMain lightSolutionMain)
        {
            if (profiles == null)
                throw new ArgumentNullException(nameof(profiles));
            if (lightSolutionMain == null)
                throw new ArgumentNullException(nameof(lightSolutionMain));

            var devicePairs = new List<(McommonProfile, DeviceData)>();
            // Every profile is first notified as PROCESSING. Only profiles whose device search
            // succeeds are paired with their device and take part in the query; the rest get no
            // further notification in this method.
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

            // Blocks on the asynchronous query with .Result, so an exception from the task
            // surfaces wrapped in an AggregateException.
            var activeResult = lightSolutionMain.GetActivatedLightSolutionFunction(devicePairs.Select(pair => pair.Item2).ToList(), Program.configuration).Result;
            var isSucceeded = activeResult.Item1;
            var devices = activeResult.Item2;

            // If the batch query fails, every paired profile is marked GET_INFORMATION_FAILED and
            // nothing else is reported.
            if (!isSucceeded)
            {
                devicePairs.ForEach(pair =>
                {
                    OnNotify(pair.Item1, Umbrella.Common.Data.Result.CallbackResult.GET_INFORMATION_FAILED);
                });
                return;
            }

            devices.ForEach(device =>
            {
                // First throws InvalidOperationException if a returned device's MachineId matches
                // no pair. ResultDetail falls back to NO_FUNCTIONS_ACTIVATED when
                // ActivatedFunctions is null, and the state is SUCCESS only when
                // ActivatedFunctionsUpdated is set.
                var targetProfile = devicePairs.Where(pair => device.MachineId == pair.Item2.MachineId).First().Item1;
                targetProfile.ResultObject.ResultDetail = device.ActivatedFunctions ?? Resources.NO_FUNCTIONS_ACTIVATED;
                OnNotify(targetProfile, device.ActivatedFunctionsUpdated ? Umbrella.Common.Data.Result.CallbackResult.SUCCESS : Umbrella.Common.Data.Result.CallbackResult.GET_INFORMATION_FAILED);
            });

        }
    }

    public class MlistActiveFuncProfile : McommonProfile
    {
        public MlistActiveFuncProfile(string[] values = null) : base(values) { }

        /// <summary>
        /// OnNotifyをオーバーライドするが、ProcessResult（進捗率）はsuper.OnNotifyに任せ、別要素を変更しない
        /// </summary>
        public override bool OnNotify(Umbrella.Common.Data.Result.CallbackResult result, bool isRecordTime)
        {
            // Saves ResultDetail before the base call so that the detail set by the manager is put
            // back when the base returns false and the result is SUCCESS; every path returns true.
            var detail = ResultObject.ResultDetail;
            if (base.OnNotify(result, isRecordTime))
                return true;

            switch (result)
            {
                case Umbrella.Common.Data.Result.CallbackResult.SUCCESS:
                    ResultObject.ResultDetail = detail;
                    return true;
                default:
                    return true;
            }
        }
    }

    internal class MlistActiveFuncProfileManager : McommonProfileManager
    {
        internal MlistActiveFuncProfileManager(string profileFilePath, string profilePassword, string delim) : base(profileFilePath, profilePassword, delim) { }

        /// <summary>
        /// No columns are declared required for this profile type.
        /// </summary>
        protected override List<DeployProfileHeader> RequiredHeaders => new List<DeployProfileHeader>{
        };

        protected override List<McommonProfile> CreateProfiles(List<string[]> csvs, string profilePath)
        {
            // The first row is the header, and First throws on an empty list. The node name comes
            // from NODE_NAME, or from COMPUTER_NAME if that column is absent. Any absent column
            // yields an empty string, so a header lacking IP_ADDRESS gives every profile IpAddress
            // "".
            var header = csvs.First();
            var ipAddressIdx = Array.IndexOf(header, DeployProfileHeader.IP_ADDRESS.GetString());
            var nodeNameIdx = Array.IndexOf(header, DeployProfileHeader.NODE_NAME.GetString());
            if (nodeNameIdx == -1)
                nodeNameIdx = Array.IndexOf(header, DeployProfileHeader.COMPUTER_NAME.GetString());
            var serialNumberIdx = Array.IndexOf(header, DeployProfileHeader.SERIAL_NUMBER.GetString());

            var withoutHeaders = csvs.Skip(1);
            var profiles = withoutHeaders.Select(values => new MlistActiveFuncProfile(values)
            {
                IpAddress = ipAddressIdx == -1 ? "" : values[ipAddressIdx],
                NodeName = nodeNameIdx == -1 ? "" : values[nodeNameIdx],
                SerialNumber = serialNumberIdx == -1 ? "" : values[serialNumberIdx],
                ResultObject = new MlistActiveFuncResultObject(),
            }).Select(p => p as McommonProfile);

            return profiles.ToList();
        }
    }

    public class MlistActiveFuncResultObject : McommonResultObject { }
}
