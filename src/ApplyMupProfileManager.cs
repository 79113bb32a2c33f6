/*
 * Turns a parsed CSV profile into one apply profile per device row. The base class gets the
 * profile path, the password and the delimiter from the options. This subclass names the columns
 * that must be present and maps each data row to an ApplyMupProfile by column position. If a
 * deploy key can be opened from the options, its device password replaces the one in every row. A
 * setting file named in a row is located next to the profile file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Log;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    internal class ApplyMupProfileManager : McommonProfileManager
    {
        /// <summary>
        /// Kept so that CreateProfiles can open the deploy key from the same options that were
        /// given to the base constructor.
        /// </summary>
        ApplyMupCommandOptions _option;

        /// <summary>
        /// With a null option, the null-conditional accesses pass nulls to the base constructor
        /// instead of throwing.
        /// </summary>
        internal ApplyMupProfileManager(ApplyMupCommandOptions option, string delim)
            : base(option?.ProfileFilePath,
                  option?.ProfilePassword,
                  delim)
        {
            _option = option;
        }

        /// <summary>
        /// Header columns this command needs: device password, setting file path and the
        /// EdpkFilePassword column.
        /// </summary>
        protected override List<DeployProfileHeader> RequiredHeaders
        {
            get
            {
                return new List<DeployProfileHeader>{
                    DeployProfileHeader.DevicePassword,
                    DeployProfileHeader.SettingFilePath,
                    DeployProfileHeader.EdpkFilePassword
                };
            }
        }

        protected override List<McommonProfile> CreateProfiles(List<string[]> csv, string profilePath)
        {

            // Row 0 is the header, so every later index refers to a position in this array; an
            // empty csv list makes First throw.
            var headers = csv.First();
            var ipAddressIdx = Array.IndexOf(headers, DeployProfileHeader.IpAddress.GetString());
            var nodeNameIdx = Array.IndexOf(headers, DeployProfileHeader.NodeName.GetString());
            // Node name may appear under either of two header names, and the first one is checked
            // first.
            if (nodeNameIdx == -1)
            {
                nodeNameIdx = Array.IndexOf(headers, DeployProfileHeader.NodeName2.GetString());
            }
            var serialNumberIdx = Array.IndexOf(headers, DeployProfileHeader.SerialNumber.GetString());
            var settingFilePathIdx = Array.IndexOf(headers, DeployProfileHeader.SettingFilePath.GetString());
            var devicePasswordIdx = Array.IndexOf(headers, DeployProfileHeader.DevicePassword.GetString());
            var edpkFilePasswordIdx = Array.IndexOf(headers, DeployProfileHeader.EdpkFilePassword.GetString());

            // May be null; the DevicePassword assignment below then falls back to the row's own
            // column.
            var deployKey = DeployKey.Open(_option);
            // An absent column gives an empty string, except the setting file, which gives null
            // SettingFileData. Example: profile C:\p\list.csv with row value a.dat gives
            // C:\p\a.dat.
            return
                csv.Skip(1)
                .Select(values => new ApplyMupProfile(values)
                {
                    IpAddress = ipAddressIdx == -1 ? "" : values[ipAddressIdx],
                    NodeName = nodeNameIdx == -1 ? "" : values[nodeNameIdx],
                    SerialNumber = serialNumberIdx == -1 ? "" : values[serialNumberIdx],

                    DevicePassword = deployKey?.DevicePassword
                    ?? (devicePasswordIdx == -1 ? "" : values[devicePasswordIdx]),
                    PackagePassword = edpkFilePasswordIdx == -1 ? "" : values[edpkFilePasswordIdx],
                    SettingFileData = settingFilePathIdx == -1 ? null
                    : new SettingFileData(
                        new FileInfo(Path.Combine(Path.GetDirectoryName(profilePath)
                        ?? string.Empty, values[settingFilePathIdx])), // FullPath.

                        null, // Not support extra setting package file.

                        null),// Not support external resolver.

                    ResultObject = new ApplyMupResultObject(),
                })
                .Select(p => (McommonProfile)p)
                .ToList();
        }
    }

    /// <summary>
    /// Adds no members to MupResultObject.
    /// </summary>
    public class ApplyMupResultObject : MupResultObject
    {
    }
}
