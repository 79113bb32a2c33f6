/*
 * Locks or unlocks the custom UI of the devices listed in the profiles. Each profile is resolved
 * to a device through SearchDevice, and profiles whose device is not found are skipped. The
 * remaining devices are grouped by whether they came from cache and by their lock password.
 * Duplicate devices stop the run before anything is deployed. Then one SetCustomUiDataWriteLock
 * task runs per group in parallel, and each device's result is reported through OnNotify against
 * the profile it came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.PF.BusinessLogic.CustomUiDeploy;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Data.Snmp;

namespace SettingCommand
{
    /// <summary>
    /// custom UI LOCK/UNLOCK Deploy 処理を実行する。
    /// <see cref="Umbrella.PF.BusinessLogic.Deploy.Mapply.McommonManager"/> のサブクルラス。
    /// 基底クラスはSpecified Output Feature非対応の実装になっていますので、
    /// <see cref="IsSpecifiedOutputDir(IMultiCommonOption)"/> をオーバーライドして無効化しています。
    /// ユーザ設定をconfigファイルで管理するのはアンブレラ由来実装の dll とやり取りするためであり、
    /// 本クラスのみ標準の環境設定実装を使用します。
    /// </summary>
    internal class McuiLockUnlockManager : McommonManager
    {
        protected override bool IsSpecifiedOutputDir(IMultiCommonOption opt)
        {
            return false;
        }

        /// <summary>
        /// 必要なオプション値を引数に加えて、Mapply の Deploy を実行する。
        /// </summary>
        /// <param name="profiles"><see cref="McuiLockUnlockProfile"/> のコレクション</param>
        /// <param name="isCuilock">Custom UI のロックのセッター実行指定</param>
        internal void Execute(List<McuiLockUnlockProfile> profiles, bool isCuilock)
        {
            if (profiles == null)
            {
                throw new ArgumentNullException(nameof(profiles));
            }

            // One group holds devices that share the cache flag and the lock password, because a
            // single deploy call takes one password and one fromCache value.
            Dictionary<(bool fromCache, string cuiLockPassword), List<(McommonProfile Profile, DeviceData deviceData)>> dic 
                = new Dictionary<(bool fromCache, string cuiLockPassword), List<(McommonProfile Profile, DeviceData deviceData)>>();
            List<DeviceData> devices = new List<DeviceData>();
            profiles.ForEach(profile =>
            {
                (bool isFound, (DeviceData deviceData, bool fromCache) device) = SearchDevice(profile, Program.configuration);
                DeviceData deviceData = device.deviceData;
                bool fromCache = device.fromCache;
                if (!isFound)
                {
                    // 対象外機種(ここではCustom UI機能が使えない機種)の場合は処理スキップ
                    return;
                }

                devices.Add(deviceData);
                // The profile's admin password travels on the device data passed to the deploy
                // call.
                deviceData.DevicePassword = profile.Password;

                // For example, profiles A and B from cache with password "x" and C with "y" give
                // two groups: (true,"x") holding A and B, and (true,"y") holding C.
                if (dic.TryGetValue((fromCache, profile.CuiLockPassword), out List<(McommonProfile Profile, DeviceData deviceData)> list))
                {
                    list.Add((profile, deviceData));
                    return;
                }

                dic.Add((fromCache, profile.CuiLockPassword), new List<(McommonProfile Profile, DeviceData deviceData)>() { (profile, deviceData) });
            });
            // デバイスデータに複数同じデータがないかどうか dic を作った後でチェックする
            ExitIfDuplicateDevices(devices);

            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                // 変数を使ってConfiguration.config アクセスを1回にする。
                // タスクは非同期で動くので、ここでやっておく。
                SnmpConfig snmpConfig = Program.configuration.SectionSnmp.ConvertToSnmpConfig();

                Task[] tasks = dic.Select(item => CustomUiDeploy.SetCustomUiDataWriteLock(result =>
                {
                    // A result is mapped back to its profile by MachineId; First throws if no
                    // device in the group has that id.
                    base.OnNotify(item.Value.First(p => result.MachineId == p.deviceData.MachineId).Profile, result.Result);
                }
                , item.Value.Select(p => p.deviceData).ToList()
                , isCuilock, item.Key.cuiLockPassword, false, snmpConfig, cts.Token
                , item.Key.fromCache)).ToArray();
                // Blocks until every group finishes, with task exceptions surfacing as an
                // AggregateException, while the token source is still alive.
                Task.WaitAll(tasks);
            }
        }
    }
}
