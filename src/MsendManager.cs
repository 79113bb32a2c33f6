/*
 * Sends files to devices listed in profiles. Each profile is matched to a device with
 * SearchDevice, and profiles with no match are dropped. The profile's password is set on the
 * matched device, and the pair is sorted into a cached or a non-cached list. After the duplicate
 * check, both lists go to separate SendFile calls that run concurrently, and Execute waits for
 * both. Each result is mapped back to its profile by MachineId and reported through OnNotify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Data.Snmp;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.PF.BusinessLogic.Send;

namespace SettingCommand
{
    internal class MsendManager : McommonManager
    {
        /// <summary>
        /// Always false, so output-directory options count as not given for this command.
        /// </summary>
        protected override bool IsSpecifiedOutputDir(IMultiCommonOption opt)
        {
            return false;
        }

        internal void Execute(List<MsendProfile> profiles)
        {
            if (profiles is null) { throw new ArgumentNullException(nameof(profiles)); }

            // Each entry keeps the profile beside its device and file path so a send result can be
            // traced back to it.
            var listFromCache = new List<(McommonProfile Profile, KeyValuePair<DeviceData, string> Pair)>();
            var listNotFromCache = new List<(McommonProfile Profile, KeyValuePair<DeviceData, string> Pair)>();
            var devices = new List<DeviceData>();

            profiles.ForEach(profile =>
            {
                var (match, (device, fromCache)) = SearchDevice(profile, Program.configuration);

                if (!match) { return; }

                devices.Add(device);
                device.DevicePassword = profile.Password;

                (fromCache ? listFromCache : listNotFromCache).Add((profile, new KeyValuePair<DeviceData, string>(device, profile.FilePath)));
            });

            ExitIfDuplicateDevices(devices, null);

            using (var cts = new CancellationTokenSource())
            {
                SnmpConfig snmpconf = Program.configuration.SectionSnmp.ConvertToSnmpConfig();
                var send = new Umbrella.PF.BusinessLogic.Send.Send();

                // The boolean argument matches the list passed: true for devices found in cache,
                // false for the rest.
                System.Threading.Tasks.Task.WaitAll(send.SendFile(result => OnNotify(listFromCache.First(p => result.MachineId == p.Pair.Key.MachineId).Profile, result.Result, true, null), listFromCache.Select(p => p.Pair).ToList(), snmpconf, cts.Token, true, 1000),
                                                    send.SendFile(result => OnNotify(listNotFromCache.First(p => result.MachineId == p.Pair.Key.MachineId).Profile, result.Result, true, null), listNotFromCache.Select(p => p.Pair).ToList(), snmpconf, cts.Token, false, 1000));

            }
        }
    }
}
