/*
 * Sends a notification email with a subject and HTML body through up to two channels. The first is
 * an app manager HTTP endpoint taken from the first tenant of the first environment; the second is
 * SMTP. Send drives both. It waits synchronously on the app manager call and ignores that call's
 * result. When both channels are configured both are attempted, and Send's return value reflects
 * only the SMTP path.
 */
using Zenlatro.PeopleSync.Core.Entities;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Core
{
    public class EmailManager
    {
        /// <summary>
        /// Returns false when no recipients or no SMTP host are set, and true after an SMTP send.
        /// An SmtpException is rethrown as a plain Exception that carries only its message; other
        /// exceptions propagate unchanged. An empty body falls back to the subject, and an empty
        /// sender is written back onto the shared settings object.
        /// </summary>
        public static bool Send(Configuration syncRequest, string subject, string html)
        {
            try
            {
                EmailSettings emailSettings = syncRequest.EmailSettings;
                if (emailSettings == null || string.IsNullOrEmpty(emailSettings.NotifyTo))
                {
                    return false;
                }

                //If not configured
                if (String.IsNullOrEmpty(html))
                    html = subject;

                // A null or empty sender is replaced with the fallback sender.
                if (string.IsNullOrEmpty(emailSettings.NotifyFrom))
                    emailSettings.NotifyFrom = "notconfigured@sender.example";

                //If configured to AppManager
                Task.Run(async () =>
                {
                    return await SendUsingAppManager(syncRequest, subject, html);
                }).Wait();

                // The SMTP host check comes after the app manager call. An app-manager-only setup
                // still sends its mail, but Send then returns false.
                if (string.IsNullOrEmpty(emailSettings.SmtpHost))
                {
                    return false;
                }

                SmtpClient smtp = new SmtpClient(emailSettings.SmtpHost, Convert.ToInt32(emailSettings.SmtpPort));
                smtp.Credentials = new NetworkCredential(emailSettings.SmtpUser, emailSettings.SmtpPassword);

                MailMessage msg = new MailMessage();

                msg.From = new MailAddress(emailSettings.NotifyFrom);

                // The first entry of the comma-separated list goes to To and the rest go to CC.
                // For example, "x,y,z" gives To x and CC y, z. Entries are not trimmed.
                foreach (var item in emailSettings.NotifyTo.Split(','))
                {
                    if (msg.To.Count == 0)
                    {
                        msg.To.Add(item);
                    }
                    else
                    {
                        msg.CC.Add(item);
                    }

                }

                msg.Subject = subject;

                msg.Body = html;
                msg.IsBodyHtml = true;
                smtp.Send(msg);

            }
            catch (SmtpException smtpException)
            {
                throw new Exception(smtpException.Message);
            }

            return true;
        }

        /// <summary>
        /// Always returns true. Missing environments, tenants, the SendUsingAppManager flag or an
        /// AppManagerUrl end it quietly, and request errors are only logged.
        /// </summary>
        private static async Task<bool> SendUsingAppManager(Configuration syncRequest, string subject, string html)
        {
            if (syncRequest.Environments == null || syncRequest.Environments.Count == 0 || syncRequest.Environments[0]?.TenantConfigurations == null || syncRequest.Environments[0]?.TenantConfigurations.Count == 0) { return true; }


            if (!syncRequest.Environments[0].TenantConfigurations[0].DoesZenlatroConfigExists) { return true; }

            EmailSettings emailSettings = syncRequest.EmailSettings;

            if (emailSettings == null || !emailSettings.SendUsingAppManager) { return true; }

            // Only the first URL dictionary of the first tenant is used.
            Dictionary<string, string> zenlatroConfig = syncRequest.Environments[0]?.TenantConfigurations[0].ZenlatroUrls[0];

            // A missing or empty AppManagerUrl entry skips sending through the app manager.
            if (zenlatroConfig == null || !zenlatroConfig.ContainsKey("AppManagerUrl") || String.IsNullOrEmpty(zenlatroConfig["AppManagerUrl"])) { return true; }
            
            string url;
            string authHeaderName;
            string authHeaderValue;

            // With a query key, the connector endpoint is called with that key as its header.
            // Otherwise the v2 endpoint gets an auth code hashed from the URL host, the tenant id
            // and the local date in month-day-year form, so the code changes daily.
            if(zenlatroConfig.ContainsKey("AppManagerQueryKey") && !String.IsNullOrEmpty(zenlatroConfig["AppManagerQueryKey"]))
            {
                url = $"{zenlatroConfig["AppManagerUrl"]}/api/connector/sendemail";
                authHeaderName = "X-Zenlatro-QueryKey";
                authHeaderValue = zenlatroConfig["AppManagerQueryKey"];
            }
            else
            {
                url = $"{zenlatroConfig["AppManagerUrl"]}/api/v2/external/sendemail";
                authHeaderName = "x-zenlatro-authcode";
                authHeaderValue = Utility.HashPasscode($"{new Uri(url).Host}:{syncRequest.Environments[0]?.TenantConfigurations[0].TenantId}:{DateTimeOffset.Now.ToString("MM-dd-yyyy")}");
            }

            try
            {
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add(authHeaderName, authHeaderValue);

                dynamic obj = new ExpandoObject();
                obj.From = emailSettings.NotifyFrom;
                obj.To = emailSettings.NotifyTo;
                obj.Subject = subject;
                obj.Html = html;
                var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(obj), Encoding.UTF8, "application/json");

                // The response body is read but its status code is not checked, so any completed
                // request is logged as succeeded. Only exceptions reach the error branch.
                HttpResponseMessage response = await client.PostAsync(url, content);
                await response.Content.ReadAsStringAsync();

                ConsoleLogger.ShowInfo("Send Email Succeeded with " + response?.ToString());
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError("ERROR with SendEmail (" + url + "):" + ex.Message);
            }

            return true;
        }
    }
}
