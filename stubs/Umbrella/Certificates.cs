// Replaces the maker's Umbrella library: the certificates of the virtual printers, listed and renewed.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Umbrella.Common.Data.ConfigurationControl;
using Umbrella.Common.Data.Device;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Deployment;
using Umbrella.PF.BusinessLogic.CertificationInfo;

namespace Umbrella.PF.BusinessLogic.CertificationInfo
{
    public class CertInfoToDeploy
    {
        public DeviceData DeviceData { get; set; }

        public string CommonName { get; set; }

        public DateTime CurrentExpiryDate { get; set; }

        public DateTime? NewExpiryDate { get; set; }

        public string ActionNeeded { get; set; }
    }

    public class ManageCertCallbackResult : UmbrellaCallbackResult
    {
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
        {
            throw new NotImplementedException();
        }

        public string IpAddress { get; }

        public string NodeName { get; }

        public string CommonName { get; }

        public string ActionNeeded { get; }

        public string CurrentExpiryDate { get; }

        public string NewExpiryDate { get; }
    }

    public static class ListCertInfoManager
    {
        public static Task<List<ManageCertCallbackResult>> ListCertInfoAsync(ConfigurationControl configuration, List<DeviceData> devices,
                                                                             string password, int? period)
        {
            throw new NotImplementedException();
        }

        public static void WriteCsv(string path, List<ManageCertResultForCsv> results, string[] headers, string delimiter)
        {
            throw new NotImplementedException();
        }
    }
}

namespace Umbrella.PF.BusinessLogic.Deploy
{
    public partial class Deploy
    {
        public Task<List<ManageCertCallbackResult>> ManageCertificateAsync(Action<ManageCertCallbackResult> callback, List<DeviceData> devices,
                                                                           ManageCertificateCommandOptions options, ConfigurationControl configuration,
                                                                           List<ManageCertCallbackResult> listResults)
        {
            throw new NotImplementedException();
        }
    }
}
