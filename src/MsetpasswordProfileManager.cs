/*
 * Turns a parsed CSV profile into password-setting profiles. The first row names the columns, and
 * each later row becomes one profile. A deploy key opened from the command option can supply the
 * new password for every row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
	public class MsetpasswordProfileManager : McommonProfileManager
	{
		private MsetPasswordCommandOption _option;

		/// <summary>
		/// Null-conditional access lets a null option reach the base constructor as null path and
		/// password; the option is kept for opening the deploy key.
		/// </summary>
		public MsetpasswordProfileManager(MsetPasswordCommandOption option, string delim) : base(option?.ProfileFilePath, option?.ProfilePassword, delim)
		{
			_option = option;
		}

		protected override List<DeployProfileHeader> RequiredHeaders
		{
			get
			{
				return new List<DeployProfileHeader>()
					{
						DeployProfileHeader.NewPassword
					};
			}
		}

		protected override List<McommonProfile> CreateProfiles(List<string[]> csvs, string profilePath)
		{
			// The list must hold at least the header row, or First throws.
			var header = csvs.First();

			var ipAddressIdx = Array.IndexOf(header, DeployProfileHeader.IpAddress.GetString());
			var nodeNameIdx = Array.IndexOf(header, DeployProfileHeader.NodeName.GetString());
			// The node name falls back to the alternate header when the primary one is absent.
			if (nodeNameIdx == -1)
			{
				nodeNameIdx = Array.IndexOf(header, DeployProfileHeader.NodeName2.GetString());
			}
			var serialNumberIdx = Array.IndexOf(header, DeployProfileHeader.SerialNumber.GetString());
			var newPasswordIdx = Array.IndexOf(header, DeployProfileHeader.NewPassword.GetString());

			var deployKey = DeployKey.Open(_option);

			// Missing columns yield empty strings. A non-null deploy key password replaces the CSV
			// password, so with a key set every row gets the same password.
			return csvs.Skip(1).Select(values => new MsetpasswordProfile(values)
			{
				IpAddress = (ipAddressIdx == -1) ? "" : values.ElementAt(ipAddressIdx),
				NodeName = (nodeNameIdx == -1) ? "" : values.ElementAt(nodeNameIdx),
				SerialNumber = (serialNumberIdx == -1) ? "" : values.ElementAt(serialNumberIdx),
				NewPassword = deployKey?.DevicePassword ?? ((newPasswordIdx == -1) ? "" : values.ElementAt(newPasswordIdx)),
				ResultObject = new MsetpasswordResultObject()
			}).Select(p => (McommonProfile)p).ToList();
		}
	}
}
