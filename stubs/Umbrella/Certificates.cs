// Replaces the maker's Umbrella library: the certificates of the virtual printers, listed and renewed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.CertificationInfo;
using Umbrella.PF.BusinessLogic.Deploy.Mapply;

namespace Umbrella.PF.BusinessLogic.CertificationInfo
{
    public class CertInfoToDeploy
    {
        public const string NoActionNeeded = "No action needed.";

        public const string RenewalNeeded = "Renewal needed.";

        public DeviceData DeviceData { get; set; }

        public string CommonName { get; set; }

        public DateTime CurrentExpiryDate { get; set; }

        public DateTime? NewExpiryDate { get; set; }

        public string ActionNeeded { get; set; }
    }

    public class ManageCertCallbackResult : UmbrellaCallbackResult
    {
        public ManageCertCallbackResult(DeviceData device)
        {
            DeviceData = device;
            ClientId = device.ClientId;
            MachineId = device.MachineId;
        }

        public DeviceData DeviceData { get; set; }

        public List<CertInfoToDeploy> CertInfoToDeployList { get; set; } = new List<CertInfoToDeploy>();
    }

    public class ManageCertResultForCsv
    {
        public ManageCertResultForCsv(string ipAddress, string nodeName, string actionNeeded)
        {
            IpAddress = ipAddress;
            NodeName = nodeName;
            ActionNeeded = actionNeeded;
        }

        public ManageCertResultForCsv(CertInfoToDeploy certInfo)
            : this(certInfo.DeviceData.Ip, certInfo.DeviceData.NodeName, certInfo.ActionNeeded)
        {
            CommonName = certInfo.CommonName;
            CurrentExpiryDate = FormatDate(certInfo.CurrentExpiryDate);
            NewExpiryDate = certInfo.NewExpiryDate.HasValue ? FormatDate(certInfo.NewExpiryDate.Value) : null;
        }

        public string IpAddress { get; }

        public string NodeName { get; }

        public string CommonName { get; }

        public string ActionNeeded { get; }

        public string CurrentExpiryDate { get; }

        public string NewExpiryDate { get; }

        private static string FormatDate(DateTime date) => date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    public static class ListCertInfoManager
    {
        /// <summary>
        /// The certificates of each device, each with the action it needs: renewal when it expires within the period (days) from now.
        /// A wrong password is the device's AuthError.
        /// </summary>
        public static Task<List<ManageCertCallbackResult>> ListCertInfoAsync(ConfigurationControl configuration, List<DeviceData> devices,
                                                                             string password, int? period)
        {
            var renewBefore = DateTime.Now.AddDays(period ?? 0);
            return Task.FromResult(devices.Select(device =>
            {
                device.DevicePassword = password;
                var result = new ManageCertCallbackResult(device);
                result.Result = DeviceStore.UpdateWithPassword(device, record =>
                {
                    result.CertInfoToDeployList = record.Certificates.Select(c => new CertInfoToDeploy
                    {
                        DeviceData = device,
                        CommonName = c.CommonName,
                        CurrentExpiryDate = c.Expiry,
                        ActionNeeded = c.Expiry > renewBefore ? CertInfoToDeploy.NoActionNeeded : CertInfoToDeploy.RenewalNeeded
                    }).ToList();
                    return CallbackResult.Success;
                });
                return result;
            }).ToList());
        }

        /// <summary>
        /// Writes the results as CSV: the header row, then for each result the property that each header names.
        /// </summary>
        public static void WriteCsv(string path, List<ManageCertResultForCsv> results, string[] headers, string delimiter)
        {
            var columns = headers.Select(h => typeof(ManageCertResultForCsv).GetProperty(h)).ToList();
            var lines = new[] { CsvText.Format(headers, delimiter) }
               .Concat(results.Select(r => CsvText.Format(columns.Select(c => (string)c?.GetValue(r)), delimiter)));
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
        }
    }
}

namespace Umbrella.PF.BusinessLogic.Deploy
{
    public partial class Deploy
    {
        /// <summary>
        /// Renews the certificates that need action. The new certificate of common name CN is the X.509 file (PEM or DER)
        /// CN.pem, CN.crt or CN.cer of --inputdir, whose subject common name must be CN; its NotAfter becomes the expiry.
        /// A certificate without such a file keeps its expiry and its row says why.
        /// </summary>
        public Task<List<ManageCertCallbackResult>> ManageCertificateAsync(Action<ManageCertCallbackResult> callback, List<DeviceData> devices,
                                                                           ManageCertificateCommandOptions options, ConfigurationControl configuration,
                                                                           List<ManageCertCallbackResult> listResults)
        {
            var results = listResults.Select(listed =>
            {
                listed.DeviceData.DevicePassword = options.Password;
                var result = new ManageCertCallbackResult(listed.DeviceData);
                result.Result = DeviceStore.UpdateWithPassword(listed.DeviceData, record =>
                {
                    result.CertInfoToDeployList = listed.CertInfoToDeployList.Select(c => Renew(c, record, options.InputDir)).ToList();
                    return CallbackResult.Success;
                });
                callback(result);
                return result;
            }).ToList();
            return Task.FromResult(results);
        }

        private static CertInfoToDeploy Renew(CertInfoToDeploy certInfo, DeviceRecord record, string inputDir)
        {
            if (certInfo.ActionNeeded == CertInfoToDeploy.NoActionNeeded)
            {
                return certInfo;
            }

            var renewed = new CertInfoToDeploy
            {
                DeviceData = certInfo.DeviceData,
                CommonName = certInfo.CommonName,
                CurrentExpiryDate = certInfo.CurrentExpiryDate,
                ActionNeeded = certInfo.ActionNeeded
            };
            var path = new[] { ".pem", ".crt", ".cer" }.Select(ext => Path.Combine(inputDir, certInfo.CommonName + ext))
                                                       .FirstOrDefault(File.Exists);
            if (path == null)
            {
                renewed.ActionNeeded += " No certificate file " + certInfo.CommonName + ".pem, .crt or .cer in " + inputDir + ".";
                return renewed;
            }

            try
            {
                using var certificate = X509CertificateLoader.LoadCertificateFromFile(path);
                if (certificate.GetNameInfo(X509NameType.SimpleName, false) != certInfo.CommonName)
                {
                    renewed.ActionNeeded += " The certificate of " + path + " is not issued to " + certInfo.CommonName + ".";
                    return renewed;
                }

                foreach (var installed in record.Certificates.Where(c => c.CommonName == certInfo.CommonName))
                {
                    installed.Expiry = certificate.NotAfter;
                }

                renewed.NewExpiryDate = certificate.NotAfter;
            }
            catch (CryptographicException e)
            {
                renewed.ActionNeeded += " " + path + " is no X.509 certificate: " + e.Message;
            }

            return renewed;
        }
    }
}
