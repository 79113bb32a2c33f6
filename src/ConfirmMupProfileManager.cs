/*
 * Builds confirm-command profiles from a parsed CSV. No columns are required, and each data row
 * yields a ConfirmMupProfile that carries only the device identifiers. ConfirmMupResultObject
 * holds the registration status and exposes the base Detail as ErrorDetail.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    class ConfirmMupProfileManager : McommonProfileManager
    {
        internal ConfirmMupProfileManager(ConfirmMupCommandOptions option, string delim)
            : base(option?.ProfileFilePath,
                  option?.ProfilePassword,
                  delim)
        {
        }

        /// <summary>
        /// Empty, so no header column is required; a row may name its device by IP address, node
        /// name or serial number.
        /// </summary>
        protected override List<DeployProfileHeader> RequiredHeaders
        {
            get
            {
                return new List<DeployProfileHeader>{
                };
            }
        }

        protected override List<McommonProfile> CreateProfiles(List<string[]> csv, string profilePath)
        {

            // Row 0 is the header; any identifier column it lacks becomes an empty string in every
            // profile.
            var headers = csv.First();
            var ipAddressIdx = Array.IndexOf(headers, DeployProfileHeader.IpAddress.GetString());
            var nodeNameIdx = Array.IndexOf(headers, DeployProfileHeader.NodeName.GetString());
            if (nodeNameIdx == -1)
            {
                nodeNameIdx = Array.IndexOf(headers, DeployProfileHeader.NodeName2.GetString());
            }
            var serialNumberIdx = Array.IndexOf(headers, DeployProfileHeader.SerialNumber.GetString());

            // Each row gets a fresh result object, so no two profiles share status fields.
            return
                csv.Skip(1)
                .Select(values => new ConfirmMupProfile(values)
                {
                    IpAddress = ipAddressIdx == -1 ? "" : values[ipAddressIdx],
                    NodeName = nodeNameIdx == -1 ? "" : values[nodeNameIdx],
                    SerialNumber = serialNumberIdx == -1 ? "" : values[serialNumberIdx],

                    ResultObject = new ConfirmMupResultObject(),
                })
                .Select(p => (McommonProfile)p)
                .ToList();
        }
    }

    public class ConfirmMupResultObject : MupResultObject
    {
        public Umbrella.Common.Data.Device.BrMupRegistrationStatus Status { get; set; }
        /// <summary>
        /// Alias for Detail, so values written here are stored in the base object's Detail.
        /// </summary>
        public string ErrorDetail { get => Detail; set => Detail = value; }
    }
}
