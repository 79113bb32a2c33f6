/*
 * Adds nothing to its base; each send profile gets a fresh one.
 */
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    internal class MsendResultObject : McommonResultObject
    {
    }
}
