/*
 * A mapply profile row: the McommonProfile values plus a password and a package password, both
 * empty by default, and the settings file to apply.
 */
using Umbrella.Common.Data.Deploy;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    public class MapplyProfile : McommonProfile
    {
        public string Password { get; set; } = "";

        public string PackagePassword { get; set; } = "";

        public SettingFileData SettingFileData { get; set; }

        public MapplyProfile(string[] values = null) : base(values)
        {
        }
    }

    public class MapplyResultObject : McommonResultObject
    {
    }
}
