using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenlatro.Common.Utilities
{
    public static partial class CommonUtility
    {
        /// <summary>
        /// MD5 (hex) of the value: a string as it is, anything else as its JSON.
        /// </summary>
        public static string GetHash(object value)
        {
            var text = value as string ?? JsonConvert.SerializeObject(value);
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>A stable id for a site URL (case and trailing slash ignored).</summary>
        public static string GetUniqueId(string siteUrl)
        {
            return GetHash((siteUrl ?? "").Trim().TrimEnd('/').ToLowerInvariant());
        }

        /// <summary>
        /// One field of a token endpoint's JSON response (access_token by default); null when the
        /// response is not JSON or lacks the field.
        /// </summary>
        public static string ParseTokenResponse(string response, string key = "access_token")
        {
            return TryParseJson(response, out JObject json) ? (string)json[key] : null;
        }

        public static bool IsBase64String(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length % 4 != 0) return false;
            try
            {
                Convert.FromBase64String(value);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>A secret stored encrypted with the app's crypto service and UnSecuredSecretKey.</summary>
        public static string Decrypt(string cipherText)
        {
            return AppManager.CryptoService.Decrypt(cipherText, AppSettings.UnSecuredSecretKey);
        }

        /// <summary>The value of a property in a field's schema XML (Customization/ArrayOfProperty), empty when absent.</summary>
        public static string GetSchemaXmlPropertyValue(XElement el, string propertyName)
        {
            XElement p = el?.XPathSelectElement("./Customization/ArrayOfProperty/Property/Name[text()='" + propertyName + "']");
            return p != null ? p.Parent.Element("Value").Value : string.Empty;
        }

        /// <summary>From now until the next midnight (UTC), plus the given minutes.</summary>
        public static TimeSpan TimeSpanToMidnight(int minutes)
        {
            var now = DateTime.UtcNow;
            return now.Date.AddDays(1) - now + TimeSpan.FromMinutes(minutes);
        }

        /// <summary>The logins of the pooled service accounts.</summary>
        public static List<string> GetServicePoolAccounts()
        {
            return AppSettings.ServiceAccountPool.Credential.Keys.ToList();
        }

        /// <summary>A pooled service account's login as the pool spells it; any other user id unchanged.</summary>
        public static string GetServiceAccount(string userId)
        {
            return GetServicePoolAccounts().FirstOrDefault(a => string.Equals(a, userId, StringComparison.OrdinalIgnoreCase)) ?? userId;
        }

        /// <summary>One pooled account, picked at random, as UserName, Password and Domain.</summary>
        public static Dictionary<string, string> GetRandomCredentialFromServiceAccountPool()
        {
            var pool = AppSettings.ServiceAccountPool.Credential.ToList();
            var account = pool[new Random().Next(pool.Count)];
            var parts = account.Key.Split('\\');
            return new Dictionary<string, string>
            {
                { "UserName", parts.Last() },
                { "Password", account.Value },
                { "Domain", parts.Length > 1 ? parts[0] : "" }
            };
        }

        public static string Base64Encode(this string plainText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }

        public static string Base64Decode(this string base64Text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64Text));
        }
    }
}
