/*
 * Sends encrypted print data files to devices. McpSendProfileManager reads CSV rows into profiles,
 * finding each column's position from the header row and optionally taking the password from a
 * deploy key. McpSendManager looks up each profile's device, groups the devices by cache flag and
 * file path, starts one CryptPjl.SetCryptPjlData task per group, and waits for all of them. Each
 * task's callback passes its result to the matching profile through OnNotify, found by machine id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.CryptPjl;
using Umbrella.PF.BusinessLogic.Deploy;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.PF.Control.Deploy;

namespace SettingCommand
{
    internal class McpSendManager : McommonManager
    {
        protected override bool IsSpecifiedOutputDir(IMultiCommonOption opt) => false;

        internal void Execute(List<McpSendProfile> profiles, string solutionProviderId)
        {
            if (profiles == null)
            {
                throw new ArgumentNullException(nameof(profiles));
            }

            // Profiles go into the same batch only when both the file path and the cache flag
            // match. For example, A and B with "x.pjl" from cache and C with "x.pjl" not from
            // cache form two groups.
            var dic = new Dictionary<(bool fromCache, string cryptPjlFilePath), List<(McommonProfile profile, DeviceData device)>>();
            var devices = new List<DeviceData>();
            profiles.ForEach(profile =>
            {
                var (isFound, (device, fromCache)) = SearchDevice(profile, Program.configuration);
                if (!isFound)
                {
                    return;
                }
                // Every device that was found is collected here, so the duplicate check covers all
                // groups together.
                devices.Add(device);
                // The profile's password is set on the device that the send task will receive.
                device.DevicePassword = profile.Password;
                if (dic.TryGetValue((fromCache, profile.cryptPjlDataPath), out var list))
                {
                    list.Add((profile, device));
                }
                else
                {
                    dic.Add((fromCache, profile.cryptPjlDataPath), new () { (profile, device) });
                }
            });
            
            ExitIfDuplicateDevices(devices);

            using (var cts = new CancellationTokenSource())
            {
                // The SNMP configuration is converted once and shared by every task.
                var snmpConfig = Program.configuration.SectionSnmp.ConvertToSnmpConfig();
                // ToArray starts every group's task before the wait. Each callback searches only
                // its own group's list for the machine id, and First throws if the id is not
                // there.
                Task[] taskList = dic.Select(item => CryptPjl.SetCryptPjlData(result =>
                    OnNotify(item.Value.First(p => result.MachineId == p.device.MachineId).profile,
                        result.Result, true), item.Value.Select(p => p.device).ToList(), item.Key.cryptPjlFilePath,
                    solutionProviderId, snmpConfig, cts.Token, item.Key.fromCache)).ToArray();
                // Blocks until all tasks finish; if any task faults, WaitAll throws an
                // AggregateException.
                Task.WaitAll(taskList);
            }
        }
    }
    
    internal class McpSendProfile : McommonProfile
    {
        internal string Password { get; set; } = "";
        internal string cryptPjlDataPath { get; set; } = "";

        internal McpSendProfile(string[] values = null) : base(values) { }
    }

    internal class McpSendProfileManager : McommonProfileManager
    {
        private CpSendCommandOptions _option;

        /// <summary>
        /// If option is null, null is passed to the base for both the path and the password.
        /// </summary>
        internal McpSendProfileManager(CpSendCommandOptions option, string delim) : base(option?.ProfileFilePath,
            option?.ProfilePassword, delim)
        {
            _option = option;
        }

        /// <summary>
        /// Password and FilePath are required columns. The IP address, node name and serial number
        /// columns are optional.
        /// </summary>
        protected override List<DeployProfileHeader> RequiredHeaders => new ()
        {
            DeployProfileHeader.Password,
            DeployProfileHeader.FilePath
        };

        protected override List<McommonProfile> CreateProfiles(List<string[]> csvs, string profilePath)
        {
            // The first row is the header and the other rows are data; First throws if csvs is
            // empty.
            var headers = csvs.First();
            var ipAddressIdx = Array.IndexOf(headers, DeployProfileHeader.IpAddress.GetString());
            var nodeNameIdx = Array.IndexOf(headers, DeployProfileHeader.NodeName.GetString());
            // If there is no NodeName column, the PrinterName column supplies the node name.
            if (nodeNameIdx == -1)
            {
                nodeNameIdx = Array.IndexOf(headers, DeployProfileHeader.PrinterName.GetString());
            }

            var serialNumberIdx = Array.IndexOf(headers, DeployProfileHeader.SerialNumber.GetString());
            var passwordIdx = Array.IndexOf(headers, DeployProfileHeader.Password.GetString());
            var filePathIdx = Array.IndexOf(headers, DeployProfileHeader.FilePath.GetString());
            // If a key with a DevicePassword is opened, that password overrides the Password
            // column for every row. A null key, or a null DevicePassword, falls back to the
            // column.
            var deployKey = DeployKey.Open(_option);

            // Any column missing from the header gives an empty string for every row.
            return csvs.Skip(1)
                .Select(values => new McpSendProfile(values)
                {
                    IpAddress = ipAddressIdx == -1 ? "" : values[ipAddressIdx],
                    NodeName = nodeNameIdx == -1 ? "" : values[nodeNameIdx],
                    SerialNumber = serialNumberIdx == -1 ? "" : values[serialNumberIdx],
                    Password = deployKey?.DevicePassword ?? (passwordIdx == -1 ? "" : values[passwordIdx]),
                    cryptPjlDataPath = filePathIdx == -1 ? "" : values[filePathIdx],
                    ResultObject = new McpSendResultObject()
                }).Cast<McommonProfile>().ToList();
        }
    }

    internal class McpSendResultObject : McommonResultObject
    {
    }
}
