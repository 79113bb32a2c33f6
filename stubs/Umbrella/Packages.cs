// Replaces the maker's Umbrella library: setting packages (.dpk, .edpk), deploy keys and the setting converter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Umbrella.Common.Data.Deploy;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Deployment;
using Umbrella.Common.Util;

namespace Umbrella.Common.Data.Deploy
{
    /// <summary>
    /// A settings file or a package entry: its name and contents (null when the file does not exist).
    /// </summary>
    public class SettingFileData
    {
        public SettingFileData(FileInfo fileInfo, object extraPackage, object resolver)
        {
            Name = fileInfo.Name;
            FullName = fileInfo.FullName;
            Contents = fileInfo.Exists ? File.ReadAllBytes(fileInfo.FullName) : null;
        }

        public SettingFileData(string name, byte[] contents)
        {
            Name = name;
            FullName = name;
            Contents = contents;
        }

        public byte[] Contents { get; private set; }

        public bool Exists => Contents != null;

        public string Name { get; }

        public string FullName { get; }

        public string ReadAllText() => Encoding.UTF8.GetString(Contents);

        public void SetStringData(string text) => Contents = Encoding.UTF8.GetBytes(text);
    }
}

namespace Umbrella.Common.Util.Deploy
{
    /// <summary>
    /// A .dpk is a zip of the files; an .edpk the same zip with AES-256 entries under the password.
    /// </summary>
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

        /// <summary>
        /// The files of the package; an empty list for a wrong password or data that is no package.
        /// </summary>
        public static List<SettingFileData> ExtractDpkData(byte[] data, EncryptInfo encryptInfo)
        {
            var files = new List<SettingFileData>();
            try
            {
                using var zip = new ZipFile(new MemoryStream(data)) { Password = encryptInfo?.Password };
                foreach (ZipEntry entry in zip)
                {
                    if (!entry.IsFile)
                    {
                        continue;
                    }

                    using var contents = new MemoryStream();
                    zip.GetInputStream(entry).CopyTo(contents);
                    files.Add(new SettingFileData(entry.Name, contents.ToArray()));
                }
            }
            catch (Exception e) when (e is ZipException || e is IOException || e is CryptographicException)
            {
                files.Clear();
            }

            return files;
        }

        public static byte[] ArchiveToDpkData(List<SettingFileData> files, EncryptInfo encryptInfo)
        {
            var output = new MemoryStream();
            using (var zip = new ZipOutputStream(output) { Password = encryptInfo?.Password })
            {
                foreach (var file in files)
                {
                    zip.PutNextEntry(new ZipEntry(file.Name) { AESKeySize = encryptInfo?.Password == null ? 0 : 256 });
                    zip.Write(file.Contents, 0, file.Contents.Length);
                }
            }

            return output.ToArray();
        }
    }
}

namespace Umbrella.PF.BusinessLogic.Deploy.Mapply
{
    /// <summary>
    /// The device and edpk passwords, kept in a .dkey file encrypted (AES-GCM) under a key derived from the dkey password.
    /// </summary>
    public class DeployKey
    {
        private const int SaltSize = 16;

        private const int NonceSize = 12;

        private const int TagSize = 16;

        public DeployKey(string devicePassword, string edpkPassword)
        {
            DevicePassword = devicePassword;
            EdpkPassword = edpkPassword;
        }

        public string DevicePassword { get; }

        public string EdpkPassword { get; }

        /// <summary>
        /// The deploy key the command names, null when it names none; a key that cannot be decrypted ends the command.
        /// </summary>
        public static DeployKey Open(DeviceIdentificationOption option)
        {
            if (option?.DkeyFilePath == null)
            {
                return null;
            }

            try
            {
                var data = File.ReadAllBytes(option.DkeyFilePath);
                var plain = new byte[data.Length - SaltSize - NonceSize - TagSize];
                using var aes = new AesGcm(DeriveKey(option.DkeyPassword ?? "", data.AsSpan(0, SaltSize).ToArray()), TagSize);
                aes.Decrypt(data.AsSpan(SaltSize, NonceSize), data.AsSpan(SaltSize + NonceSize + TagSize), data.AsSpan(SaltSize + NonceSize, TagSize), plain);
                return JsonConvert.DeserializeObject<DeployKey>(Encoding.UTF8.GetString(plain));
            }
            catch (Exception e) when (e is CryptographicException || e is IOException || e is UnauthorizedAccessException || e is OverflowException)
            {
                Console.WriteLine("Failed to decrypt the deploy key file. Make sure you specified the correct --dkey and --dkeypassword.");
                Environment.Exit(ExitCode.ToExitCode(CallbackResult.ExCipherErrorDpkOpen));
                return null;
            }
        }

        public void Save(string path, string dkeyPassword)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
            var cipher = new byte[plain.Length];
            var tag = new byte[TagSize];
            using var aes = new AesGcm(DeriveKey(dkeyPassword, salt), TagSize);
            aes.Encrypt(nonce, plain, cipher, tag);
            FileUtil.WriteAllBytes(path, [.. salt, .. nonce, .. tag, .. cipher]);
        }

        private static byte[] DeriveKey(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);
    }
}

namespace ConvertSettingLib
{
    public static class SettingVersionConverter
    {
        /// <summary>
        /// Stamps the settings with the target schema revision: negative for text that is no pns settings JSON or a
        /// revision outside 1..SettingUtils.GetSchemaRevisionMax().
        /// </summary>
        public static (int result, string convertedJson) ConvertSetting(string json, int version)
        {
            if (version < 1 || version > SettingUtils.GetSchemaRevisionMax())
            {
                return (-1, null);
            }

            try
            {
                var settings = JsonUtil.ParseToJObjectWoTimeZoneConversion(json);
                if (settings?["attributes"] is not JObject attributes || (string)attributes["software_id"] != "pns_firmware")
                {
                    return (-1, null);
                }

                attributes["schema_revision"] = version;
                return (0, settings.ToString());
            }
            catch (JsonException)
            {
                return (-1, null);
            }
        }
    }
}
