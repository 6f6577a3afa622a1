/*
 * Sends an HTML email through SMTP using the EmailSettings given at construction. Both Send
 * overloads follow the same steps and differ only in where recipients come from: the settings'
 * NotifyTo or the notifyTo argument. Each returns false without sending when the settings or the
 * SMTP host are missing, and true after a send.
 */
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Interfaces;
using System;
using System.Net;
using System.Net.Mail;
namespace Zenlatro.Portal.Common.Utilities
{
    public class EmailManager : IEmailManager
    {
        private readonly EmailSettings _settings;

        public EmailManager(EmailSettings settings)
        {
            _settings = settings;
        }

        public bool Send(string subject, string html)
        {
            try
            {
                if (_settings == null || string.IsNullOrEmpty(_settings.NotifyTo))
                {
                    return false;
                }

                // An empty body falls back to the subject text, so the message is never sent
                // without a body.
                if (string.IsNullOrEmpty(html))
                {
                    html = subject;
                }

                // The fallback sender is written into the shared settings object, so it stays for
                // later calls and for any other holder of the same settings.
                if (string.IsNullOrEmpty(_settings.NotifyFrom))
                {
                    _settings.NotifyFrom = "notconfigured@mailer.example";
                }

                if (string.IsNullOrEmpty(_settings.SmtpHost))
                {
                    return false;
                }

                SmtpClient client = new(_settings.SmtpHost, Convert.ToInt32(_settings.SmtpPort))
                {

                    Credentials = new NetworkCredential(_settings.SmtpUser, _settings.SmtpPassword)
                };

                MailMessage msg = new()
                {
                    From = new MailAddress(_settings.NotifyFrom)
                };
                // The first address becomes the To recipient and every later one a CC, so a list
                // of three sends to the first with the other two copied. Entries are not trimmed,
                // and an empty entry from a trailing comma makes MailAddressCollection.Add throw.
                string[] mailers = _settings.NotifyTo.Split(",");
                foreach (string mailer in mailers)
                {
                    if (msg.To.Count == 0)
                    {
                        msg.To.Add(mailer);
                    }
                    else
                    {
                        msg.CC.Add(mailer);
                    }
                }
                msg.Subject = subject;
                msg.Body = html;
                msg.IsBodyHtml = true;
                client.Send(msg);
            }
            catch (SmtpException ex)
            {
                // Only SmtpException is rewrapped, as a plain Exception carrying just its message;
                // other failures, such as a malformed address, propagate unchanged.
                throw new Exception(ex.Message);
            }
            return true;
        }

        public bool Send(string notifyTo, string subject, string html)
        {
            try
            {
                if (_settings == null)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(html))
                {
                    html = subject;
                }

                if (string.IsNullOrEmpty(_settings.NotifyFrom))
                {
                    _settings.NotifyFrom = "notconfigured@mailer.example";
                }

                if (string.IsNullOrEmpty(_settings.SmtpHost))
                {
                    return false;
                }

                SmtpClient client = new(_settings.SmtpHost, Convert.ToInt32(_settings.SmtpPort))
                {
                    Credentials = new NetworkCredential(_settings.SmtpUser, _settings.SmtpPassword)
                };

                MailMessage msg = new()
                {
                    From = new MailAddress(_settings.NotifyFrom)
                };
                // Unlike the other overload, recipients are not checked first, so a null notifyTo
                // throws NullReferenceException here.
                string[] mailers = notifyTo.Split(",");
                foreach (string mailer in mailers)
                {
                    if (msg.To.Count == 0)
                    {
                        msg.To.Add(mailer);
                    }
                    else
                    {
                        msg.CC.Add(mailer);
                    }
                }
                msg.Subject = subject;
                msg.Body = html;
                msg.IsBodyHtml = true;
                client.Send(msg);
            }
            catch (SmtpException ex)
            {
                throw new Exception(ex.Message);
            }
            return true;
        }
    }
}
