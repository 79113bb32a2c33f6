using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    /// <summary>
    /// <see cref="McuiLockUnlockManager"/> で実行する際に必要なプロファイル情報を保持するプロパティをもたせるクラス。
    /// <see cref="McommonProfile"/> のサブクラス。
    /// </summary>
    internal class McuiLockUnlockProfile : McommonProfile
    {
        /// <summary>
        /// 対象機器の管理パスワード。
        /// </summary>
        internal string Password
        {
            // Defaults to an empty string, so a profile built without this column reads as empty
            // rather than null.
            get;
            set;
        } = "";

        /// <summary>
        /// 対象機器の CUI用 LOCK パスワード。
        /// LOCK する場合はUnlock指定した値に、unlock する場合は LOCK指定した値に設定する。
        /// </summary>
        internal string CuiLockPassword
        {
            get;
            set;
        } = "";

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="values">行の中のパラメータ値の配列</param>
        internal McuiLockUnlockProfile(string[] values = null)
            : base(values)
        {
        }
    }
}
