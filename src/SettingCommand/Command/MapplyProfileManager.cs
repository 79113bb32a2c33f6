using System;
using System.Collections.Generic;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    public class MapplyProfileManager : McommonProfileManager
    {
        private MapplyCommandOptions _option;

        public MapplyProfileManager(MapplyCommandOptions option, string delim) : base(option?.ProfileFilePath, option?.ProfilePassword, delim)
        {
            _option = option;
        }

        protected override List<DeployProfileHeader> RequiredHeaders => throw new NotImplementedException();

        protected override List<McommonProfile> CreateProfiles(List<string[]> csvs, string profilePath)
        {
            throw new NotImplementedException();
        }
    }
}
