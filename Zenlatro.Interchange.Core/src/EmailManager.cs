/*
 * Sends one mail message over SMTP, using host, port, credentials and SSL settings from the tenant
 * configuration. The comma-separated recipient list is split: the first address goes to To and the
 * rest go to CC. When an attachment file name is given, the html text is sent as an ASCII-encoded
 * attachment and the body is the subject. Otherwise the html is sent as an HTML body.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using static Zenlatro.Logging.TraceEvents;
using System;
using System.IO;
using System.Net.Mail;
using System.Text;

namespace Zenlatro.Interchange.Core
{
    public class EmailManager
    {
        /// <summary>
        /// Read once in the constructor, so the SMTP settings are fixed for the lifetime of the
        /// instance.
        /// </summary>
        private readonly TenantAuthConfig _tenantConfig;

        public EmailManager()
        {
            _tenantConfig = AppSettings.GetTenantConfig();            
        }

        public bool Send(string to, string from, string subject, string html, string attachmentFileName)
        {
            try
            {
                // Only an exact empty string triggers the placeholder sender, and this is logged
                // as an error.
                if (from == string.Empty)
                {
                    from = "notconfigured@mailer.example";
                    Log.Error("EmailManager.Send() => from => " + from);
                }

                Log.Debug("EmailManager.Send() => from => " + from + ", to => " + to + ", subject => " + subject);

                SmtpClient client = new SmtpClient(_tenantConfig.SmtpHost, _tenantConfig.SmtpPort)
                {
                    Credentials = new System.Net.NetworkCredential(_tenantConfig.SmtpUser, _tenantConfig.SmtpPassword),
                    EnableSsl = _tenantConfig.SmtpUseSsl
                };

                MailMessage message = new MailMessage
                {
                    From = new MailAddress(from)
                };

                // The parts are not trimmed. For example, "a@x,b@x,c@x" puts a@x in To, and b@x
                // and c@x in CC.
                var emailAddresses = to.Split(',');
                foreach (var emailAddress in emailAddresses)
                {
                    if (message.To.Count == 0)
                    {
                        message.To.Add(emailAddress);
                    }
                    else
                    {
                        message.CC.Add(emailAddress);
                    }
                }

                message.Subject = subject;

                // In attachment mode the body is plain text holding only the subject.
                if (attachmentFileName != string.Empty)
                {
                    message.Body = subject;
                    byte[] bytes = Encoding.ASCII.GetBytes(html);
                    MemoryStream csv = new MemoryStream(bytes);

                    var attachment = new System.Net.Mail.Attachment(csv, attachmentFileName);

                    message.Attachments.Add(attachment);
                }
                else
                {
                    message.Body = html;
                    message.IsBodyHtml = true;
                }

                client.Send(message);
            }
            catch (SmtpException ex)
            {
                // Only SmtpException is wrapped, and it keeps just its message. Other exceptions,
                // such as a malformed address, propagate unchanged.
                throw new Exception("EmailManager.Send() => " + ex.Message);
            }

            // A failure surfaces as an exception, never as false.
            return true;
        }
    }
}
