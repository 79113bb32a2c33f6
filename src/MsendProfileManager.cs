/*
 * Builds send profiles from a delimited profile file. The first row names the columns. Each later
 * row becomes an MsendProfile whose fields are read by column position, with an empty string for
 * any column that is absent.
 */
using System.Collections.Generic;
using System.Linq;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    internal class MsendProfileManager : McommonProfileManager
    {
        private SendCommandOptions _option;

        /// <summary>
        /// The null-conditional access lets a null option reach the base constructor as a null path
        /// and password.
        /// </summary>
        internal MsendProfileManager(SendCommandOptions option, string delim) : base(option?.ProfileFilePath, option?.ProfilePassword, delim)
        {
            _option = option;
        }
        /// <summary>
        /// Only the format-password and file-name columns are listed as required; address, name and
        /// serial columns are optional.
        /// </summary>
        protected override List<DeployProfileHeader> RequiredHeaders
            => new List<DeployProfileHeader> { DeployProfileHeader.FormatPassword, DeployProfileHeader.FileName };

        protected override List<McommonProfile> CreateProfiles(List<string[]> csvs, string profilePath)
        {
            string[] headers = csvs.First();
            int  ipAddressIdx     = System.Array.IndexOf(headers, DeployProfileHeader.IpAddress.GetString());
            int  nodeNameIdx      = System.Array.IndexOf(headers, DeployProfileHeader.NodeName.GetString());

            // Without a node-name column, the model column fills NodeName, so a file with only a
            // model header still yields names.
            if (nodeNameIdx == -1)
                nodeNameIdx = System.Array.IndexOf(headers, DeployProfileHeader.Model.GetString());

            int  serialNumberIdx  = System.Array.IndexOf(headers, DeployProfileHeader.SerialNumber.GetString());
            int  filePathIdx      = System.Array.IndexOf(headers, DeployProfileHeader.FileName.GetString());
            int  passwordIdx      = System.Array.IndexOf(headers, DeployProfileHeader.FormatPassword.GetString());
            var  deployKey        = DeployKey.Open(_option);

            return csvs.Skip(1)
                       .Select(values =>
                        new MsendProfile(values)
                        {
                            IpAddress    = (ipAddressIdx  == -1) ? "" : values[ipAddressIdx],
                            NodeName     = (nodeNameIdx   == -1) ? "" : values[nodeNameIdx],
                            SerialNumber = (serialNumberIdx == -1) ? "" : values[serialNumberIdx],
                            FilePath     = (filePathIdx     == -1) ? "" : values[filePathIdx],
                            Password     = deployKey?.DevicePassword ??  ((passwordIdx == -1) ? "" : values[passwordIdx]),
                            ResultObject = new MsendResultObject()
                        })
                       .Select(p => p as McommonProfile)
                       .ToList();
        }
    }
}
