/*
 * Turns parsed CSV rows into McuiLockUnlockProfile objects. The first row is the header, and it
 * supplies the column index of each known field. A field whose column is absent becomes an empty
 * string. The device password comes from the deploy key when that key yields one, and otherwise
 * from the Password column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    /// <summary>
    /// CSV形式でプロファイル情報をパースするクラス。
    /// <see cref="McommonProfileManager"/> のサブクラス。
    /// </summary>
    internal class McuiLockUnlockProfileManager : McommonProfileManager
    {
        /// <summary>
        /// 実行時に渡されたオプション値を保持するフィールド。
        /// </summary>
        private CustomUILockUnlockCommandOptions _option;

        /// <summary>
        /// パースするCSVヘッダーの中で必須とするヘッダーのリスト。
        /// </summary>
        protected override List<DeployProfileHeader> RequiredHeaders { get => new List<DeployProfileHeader>() { DeployProfileHeader.Password, DeployProfileHeader.CuiLockPassword }; }

        /// <summary>
        /// CSV単位の情報リストの2行目(配列index:1)移行の行の情報から プロファイル情報を作成するメソッド。
        /// </summary>
        /// <param name="csvs">CSV単位の情報リスト</param>
        /// <param name="profilePath">profle の CSV情報を保存したファイルパス</param>
        /// <returns><see cref="McommonProfile"/>のコレクション</returns>
        protected override List<McommonProfile> CreateProfiles(List<string[]> csvs, string profilePath)
        {
            var headers = csvs.First(); // ヘッダ行を見つけて、指定すべきヘッダーがあるかを調べる
            // Array.IndexOf needs an exact, case-sensitive header match and returns -1 when the
            // column is absent.
            int ipAddressIdx = Array.IndexOf(headers, DeployProfileHeader.IpAddress.GetString());
            int nodeNameIdx = Array.IndexOf(headers, DeployProfileHeader.NodeName.GetString());
            // The Name column is the fallback source of node names when NodeName is absent.
            if (nodeNameIdx == -1)
            {
                nodeNameIdx = Array.IndexOf(headers, DeployProfileHeader.Name.GetString());
            }
            int serialNumberIdx = Array.IndexOf(headers, DeployProfileHeader.SerialNumber.GetString());
            int passwordIdx = Array.IndexOf(headers, DeployProfileHeader.Password.GetString());
            int cuiLockPasswordIdx = Array.IndexOf(headers, DeployProfileHeader.CuiLockPassword.GetString());

            // Opened once per call; when it yields a DevicePassword, that value replaces the
            // Password column for every row.
            DeployKey deployKey = DeployKey.Open(_option);

            // ヘッダー行は取り出して不要になるので取り除く
            return csvs.Skip(1)
                .Select(values =>
                {
                    // The raw row also goes to the base constructor, and a row shorter than a
                    // found column index throws IndexOutOfRangeException.
                    var profile = new McuiLockUnlockProfile(values)
                    {
                        IpAddress = ipAddressIdx == -1 ? "" : values[ipAddressIdx],
                        NodeName = nodeNameIdx == -1 ? "" : values[nodeNameIdx],
                        SerialNumber = serialNumberIdx == -1 ? "" : values[serialNumberIdx],
                        CuiLockPassword = cuiLockPasswordIdx == -1 ? "" : values[cuiLockPasswordIdx],
                    };
                    profile.Password = deployKey?.DevicePassword ?? (passwordIdx == -1 ? "" : values[passwordIdx]);
                    // Each profile gets its own result object.
                    profile.ResultObject = new McuiLockUnlockResultObject();

                    return profile;
                }).Select(p => p as McommonProfile).ToList();
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="option">実行時に渡されたオプション値</param>
        /// <param name="delim">デリミタ</param>
        internal McuiLockUnlockProfileManager(CustomUILockUnlockCommandOptions option, string delim)
            :base(option?.ProfileFilePath, option?.ProfilePassword, delim)
        {
            // Kept for DeployKey.Open in CreateProfiles, while a null option passes a null path
            // and password to the base.
            _option = option;
        }
    }
}
