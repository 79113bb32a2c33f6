using System;
using System.Collections.Generic;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace SettingCommand
{
    public class MapplyManager : McommonManager
    {
        protected override bool IsSpecifiedOutputDir(IMultiCommonOption option)
        {
            return option.OutputDirPath != null;
        }

        public static (bool isValid, string errorMessage, AppLayerResult resultCode) IsValidSubOptions(MapplyCommandOptions option)
        {
            throw new NotImplementedException();
        }

        public List<MapplyProfile> RemoveInValidProfiles(List<MapplyProfile> profiles)
        {
            throw new NotImplementedException();
        }

        public (bool isSuccess, List<string> failFiles) CopyUniqueFileToOutputDir(List<MapplyProfile> profiles, string outputDirPath)
        {
            throw new NotImplementedException();
        }

        public void Execute(List<MapplyProfile> profiles, DeployOptions deployOptions, ConfigurationControl configuration)
        {
            throw new NotImplementedException();
        }
    }
}
