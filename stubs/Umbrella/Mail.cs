// Replaces the maker's Umbrella library: mail through SMTP (System.Net.Mail).
using System;
using System.Threading.Tasks;
using Umbrella.Common.Data.Result;
using Umbrella.PF.Protocol.Smtp;

namespace Umbrella.PF.Protocol.Smtp
{
    public static class SmtpWrapper
    {
        public enum BrSmtpEncoding
        {
            UTF8
        }
    }
}

namespace Umbrella.PF.BusinessLogic.Mail
{
    public class SmtpConfig
    {
        public enum SettingAuth
        {
            Login,
            LoginLegacy
        }

        public enum SettingSsl
        {
            Default,
            StartTLS,
            TLS
        }

        public string ServerName { get; set; }

        public int ServerPort { get; set; }

        public string AuthUsername { get; set; }

        public string AuthPassword { get; set; }

        public SettingAuth Auth { get; set; }

        public SettingSsl Ssl { get; set; }

        public bool SslVerifyCertificate { get; set; }
    }

    public static class SendEmail
    {
        public static Task<UmbrellaCallbackResult> Send(string subject, string body, string from, string to, SmtpWrapper.BrSmtpEncoding encoding,
                                                        SmtpConfig smtpConfig, string attachmentName, int timeoutSeconds, string attachmentContents)
        {
            throw new NotImplementedException();
        }
    }
}
