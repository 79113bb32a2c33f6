/*
 * Changes device passwords for a list of profiles. Each profile's new password is checked for
 * length and weakness, and then its device is looked up. Accepted profiles are grouped so that one
 * change call runs per group. Rejected or unfound profiles get no change call. Groups run one
 * after another, each blocking until its call completes, and each per-device result is routed back
 * to the profile that owns the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SettingCommand;

using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Log;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Deployment;
using Umbrella.Common.Util;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.PF.BusinessLogic.Password;

namespace SettingCommand
{
	public class MsetpasswordManager : McommonManager
	{
		/// <summary>
		/// Mset password command doesn't support output setting.
		/// </summary>
		/// <param name="option"></param>
		/// <returns></returns>
		protected override bool IsSpecifiedOutputDir(IMultiCommonOption option)
		{
			return false;
		}

		public void Execute(List<MsetpasswordProfile> profiles)
		{
			if (profiles == null)
			{
				throw new ArgumentNullException(paramName: nameof(profiles));
			}

			var dic = new Dictionary<(bool, string), List<(McommonProfile, DeviceData)>>();
			var devices = new List<DeviceData>();

			profiles.ForEach(profile =>
			{
				// Accepts 8 to 32 characters inclusive: a 7-character password fails here, 8 and
				// 32 pass, and 33 fails.
				if (profile.NewPassword.Length < 8 || 32 < profile.NewPassword.Length)
				{
					WriteResultAction(profile, Resources.PASSWORD_LENGTH_ERROR);
					return;
				}

				if (StringUtil.IsMatchWithWeakPassword(profile.NewPassword))
				{
					WriteResultAction(profile, Resources.PASSWORD_WEAK_ERROR);
					return;
				}

				var (exist, deviceAndFromCache) = SearchDevice(profile, Program.configuration);

				var (device, fromCache) = deviceAndFromCache;

				if (!exist)
				{
					return;
				}

				devices.Add(device);

				// Profiles sharing both cache origin and new password are batched together, since
				// one change call takes a single password and a single cache flag.
				var key = (fromCache, profile.NewPassword);

				if (!dic.ContainsKey(key))
				{
					dic.Add(key, new List<(McommonProfile, DeviceData)>());
				}

				dic[key].Add((profile, device));
			});

			// Runs after every lookup and before any change call, so the check sees all found
			// devices.
			ExitIfDuplicateDevices(devices);

			using var cts = new CancellationTokenSource();

			dic.Keys.ToList().ForEach(key =>
			{
				var pairs = dic[key];
				PasswordManage.ChangeInitialPasswordAsync(result =>
				{
					// Matches the reported MachineId against the group's devices to find which
					// profile the result belongs to.
					OnNotify(pairs.First(pair => result.MachineId == pair.Item2.MachineId).Item1, result.Result);

				}, pairs.Select(pair => pair.Item2).ToList(), key.Item2, Program.configuration, cts.Token, key.Item1).Wait();
			});
		}
	}
}
