// Replaces the maker's Umbrella library: setting packages (.dpk, .edpk), deploy keys and the setting converter.
using System;
using System.Collections.Generic;
using System.IO;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Deployment;

namespace Umbrella.Common.Data.Deploy
{
    public class SettingFileData
    {
        public SettingFileData(FileInfo fileInfo, object extraPackage, object resolver)
        {
            throw new NotImplementedException();
        }

        public byte[] Contents { get; private set; }

        public bool Exists => throw new NotImplementedException();

        public string Name => throw new NotImplementedException();

        public string FullName => throw new NotImplementedException();

        public string ReadAllText() => throw new NotImplementedException();

        public void SetStringData(string text) => throw new NotImplementedException();
    }
}

namespace Umbrella.Common.Util.Deploy
{
    public static class FilePackager
    {
        public enum Model
        {
            DPK_PLAIN
        }

        public class EncryptInfo
        {
            public EncryptInfo(Model model)
            {
                PackageModel = model;
            }

            public Model PackageModel { get; }

            public string Password { get; set; }
        }

        public static List<SettingFileData> ExtractDpkData(byte[] data, EncryptInfo encryptInfo) => throw new NotImplementedException();

        public static byte[] ArchiveToDpkData(List<SettingFileData> files, EncryptInfo encryptInfo) => throw new NotImplementedException();
    }
}

namespace Umbrella.PF.BusinessLogic.Deploy.Mapply
{
    public class DeployKey
    {
        public DeployKey(string devicePassword, string edpkPassword)
        {
            DevicePassword = devicePassword;
            EdpkPassword = edpkPassword;
        }

        public string DevicePassword { get; }

        public string EdpkPassword { get; }

        public static DeployKey Open(DeviceIdentificationOption option) => throw new NotImplementedException();

        public void Save(string path, string dkeyPassword) => throw new NotImplementedException();
    }
}

namespace ConvertSettingLib
{
    public static class SettingVersionConverter
    {
        public static (int result, string convertedJson) ConvertSetting(string json, int version) => throw new NotImplementedException();
    }
}
