using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    public class MapplyProfileManager : McommonProfileManager
    {
        private MapplyCommandOptions _option;

        public MapplyProfileManager(MapplyCommandOptions option, string delim) : base(option?.ProfileFilePath, option?.ProfilePassword, delim)
        {
            _option = option;
        }

        /// <summary>
        /// Password and FilePath columns must exist, so their indices are read below without a -1
        /// check.
        /// </summary>
        protected override List<DeployProfileHeader> RequiredHeaders
            => new List<DeployProfileHeader> { DeployProfileHeader.Password, DeployProfileHeader.FilePath };

        protected override List<McommonProfile> CreateProfiles(List<string[]> csvs, string profilePath)
        {
            var headers = csvs.First();
            var ipAddressIdx = Array.IndexOf(headers, DeployProfileHeader.IpAddress.GetString());
            var nodeNameIdx = Array.IndexOf(headers, DeployProfileHeader.NodeName.GetString());
            // A second node-name header is accepted when the first one is absent.
            if (nodeNameIdx == -1)
            {
                nodeNameIdx = Array.IndexOf(headers, DeployProfileHeader.NodeName2.GetString());
            }

            var serialNumberIdx = Array.IndexOf(headers, DeployProfileHeader.SerialNumber.GetString());
            var filePathIdx = Array.IndexOf(headers, DeployProfileHeader.FilePath.GetString());
            var passwordIdx = Array.IndexOf(headers, DeployProfileHeader.Password.GetString());
            var edpkPasswordIdx = Array.IndexOf(headers, DeployProfileHeader.EdpkFilePassword.GetString());
            // When a deploy key opens, its passwords replace the column values on every row.
            var deployKey = DeployKey.Open(_option);

            // The file column is resolved against the profile file's folder, and an absolute path
            // in the column is kept as is. Example: a profile in D:\p with value a.bin gives
            // D:\p\a.bin. Missing optional columns give empty strings.
            return csvs.Skip(1)
                       .Select(values => new MapplyProfile(values)
                       {
                           IpAddress = ipAddressIdx == -1 ? "" : values[ipAddressIdx],
                           NodeName = nodeNameIdx == -1 ? "" : values[nodeNameIdx],
                           SerialNumber = serialNumberIdx == -1 ? "" : values[serialNumberIdx],
                           Password = deployKey?.DevicePassword ?? values[passwordIdx],
                           PackagePassword = deployKey?.EdpkPassword ?? (edpkPasswordIdx == -1 ? "" : values[edpkPasswordIdx]),
                           SettingFileData = new SettingFileData(new FileInfo(Path.Combine(Path.GetDirectoryName(profilePath) ?? string.Empty,
                                                                                           values[filePathIdx])),
                                                                 null,
                                                                 null),
                           ResultObject = new MapplyResultObject()
                       })
                       .Cast<McommonProfile>()
                       .ToList();
        }
    }
}
