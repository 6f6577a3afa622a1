/*
 * Builds a report row from a TenantConfig, turning its application credentials and URLs into
 * display text. The constructor copies the ids, masks the secret, formats the expiry date and the
 * days left, and reduces the app manager URLs to a comma-separated list of distinct host names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities.PeopleSync;

namespace Zenlatro.Portal.Common.Entities
{
    public class TenantExpiryReport 
    {
        public string TenantId { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        public string ClientSecretExpiry { get; set; } = string.Empty;
        public int ClientSecretExpiryDays { get; set; }
        public string Domains { get; set; } = string.Empty;

        public TenantExpiryReport(TenantConfig tenantConfig)
        {
            TenantId = tenantConfig.TenantId;
            ClientId = tenantConfig.ApplicationId;
            ClientSecret = MaskSecret(tenantConfig.ApplicationSecret);
            // A missing expiry is shown as "Expired", while GetExpiryDays returns 5000 for the
            // same case.
            ClientSecretExpiry = tenantConfig.ApplicationSecretExpiry?.ToString("yyyy-MM-dd") ?? "Expired";
            ClientSecretExpiryDays = GetExpiryDays(tenantConfig.ApplicationSecretExpiry);
            Domains = ExtractDomains(tenantConfig.ZenlatroUrls);
        }

        private int GetExpiryDays(DateTime? applicationSecretExpiry)
        {
            if (!applicationSecretExpiry.HasValue)
            {
                // Return a large number when expiry is not configured
                return 5000;
            }
            
            var timeSpan = applicationSecretExpiry.Value - DateTime.UtcNow;
            // Floor rounds toward negative infinity, so 2.5 days left gives 2 and half a day past
            // expiry gives -1.
            return (int)Math.Floor(timeSpan.TotalDays);
        }

        private static string MaskSecret(string? secret)
        {
            if (string.IsNullOrEmpty(secret))
                return string.Empty;
        
            // Secrets of eight characters or fewer are starred out completely, so "abc123" becomes
            // "******".
            if (secret.Length <= 8)
                return new string('*', secret.Length);

            var firstFour = secret.Substring(0, 4);
            var lastFour = secret.Substring(secret.Length - 4, 4);
            var maskedMiddle = new string('*', Math.Max(0, secret.Length - 8));
        
            return firstFour + maskedMiddle + lastFour;
        }

        private static string ExtractDomains(IEnumerable<ZenlatroUrl>? zenlatroUrls)
        {
            if (zenlatroUrls == null)
                return string.Empty;

            var domains = new List<string>();

            foreach (var zenlatroUrl in zenlatroUrls)
            {
                var appManagerUrl = zenlatroUrl.AppManagerUrl;
                var urlWithScheme = appManagerUrl.Contains("://") ? appManagerUrl : $"https://{appManagerUrl}";
                
                string host;
                try
                {
                    var uri = new Uri(urlWithScheme);
                    host = uri.Host;
                }
                catch
                {
                    // If parsing throws, the raw value is kept as the host.
                    host = appManagerUrl;
                }

                if (!string.IsNullOrWhiteSpace(host))
                {
                    host = host.Trim().ToLowerInvariant();
                    if (host.StartsWith("www."))
                    {
                        host = host.Substring(4);
                    }
                    domains.Add(host);
                }
            }

            // Duplicates are dropped in first-seen order, and an empty or all-blank list yields an
            // empty string.
            var distinctDomains = domains.Where(d => !string.IsNullOrWhiteSpace(d)).Distinct();
            return string.Join(", ", distinctDomains);
        }
    }
}
