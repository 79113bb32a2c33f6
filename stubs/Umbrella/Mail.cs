// Replaces the maker's Umbrella library: mail through SMTP (System.Net.Mail).
using System;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using Umbrella.Common.Data.Log;
using Umbrella.Common.Data.Result;
using Umbrella.Common.Log;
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
        /// <summary>
        /// Mails the attachment (its contents under its name) through the SMTP server: Success once the server took it, else Failure.
        /// SmtpClient has no implicit TLS, so StartTLS and TLS both ask the server for STARTTLS.
        /// </summary>
        public static Task<UmbrellaCallbackResult> Send(string subject, string body, string from, string to, SmtpWrapper.BrSmtpEncoding encoding,
                                                        SmtpConfig smtpConfig, string attachmentName, int timeoutSeconds, string attachmentContents)
        {
            var result = new UmbrellaCallbackResult { Result = CallbackResult.Success };
            try
            {
                using var client = new SmtpClient(smtpConfig.ServerName, smtpConfig.ServerPort)
                {
                    Timeout = timeoutSeconds * 1000,
                    EnableSsl = smtpConfig.Ssl != SmtpConfig.SettingSsl.Default
                };
                if (!String.IsNullOrEmpty(smtpConfig.AuthUsername))
                {
                    client.Credentials = new NetworkCredential(smtpConfig.AuthUsername, smtpConfig.AuthPassword);
                }

                using var message = new MailMessage(from, to, subject, body) { SubjectEncoding = Encoding.UTF8, BodyEncoding = Encoding.UTF8 };
                message.Attachments.Add(Attachment.CreateAttachmentFromString(attachmentContents, attachmentName, Encoding.UTF8, "text/csv"));
                client.Send(message);
            }
            catch (Exception e) when (e is SmtpException || e is FormatException || e is ArgumentException || e is InvalidOperationException)
            {
                Logger.Error(LogCategory.General, "Cannot send the mail to " + to + ": " + e.Message);
                result.Result = CallbackResult.Failure;
            }

            return Task.FromResult(result);
        }
    }
}
