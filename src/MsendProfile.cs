/*
 * Holds one row of send settings: the file to send and the device password, both empty unless set.
 */
using Umbrella.Common.Data.Result;
using Umbrella.Common.Data.Snmp;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;
using Umbrella.PF.BusinessLogic.Send;

namespace SettingCommand
{
    internal class MsendProfile : McommonProfile
    {
        internal string FilePath { get; set; } = "";

        internal string Password { get; set; } = "";

        internal MsendProfile(string[] values = null) : base(values)
        {

        }

    }
}
