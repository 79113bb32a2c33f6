/*
 * Adds no members; gives lock/unlock profiles their own result type.
 */
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    internal class McuiLockUnlockResultObject : McommonResultObject
    {
    }
}
