// Stand-in for TokenHelper, the SharePoint add-in helper class (outside code): the eight members the services call, issuing signed JWTs locally instead of through ACS.
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web;
using Microsoft.SharePoint.Client;

namespace Zenlatro.Infrastructure.SharePoint
{
    public class OAuth2AccessTokenResponse
    {
        public string AccessToken { get; set; }
        public DateTime ExpiresOn { get; set; }
    }

    public static class TokenHelper
    {
        const string SharePointPrincipal = "00000003-0000-0ff1-ce00-000000000000";
        static string ClientId => ConfigurationManager.AppSettings["ClientId"] ?? "";
        static string ClientSecret => ConfigurationManager.AppSettings["ClientSecret"] ?? "";

        /// <summary>The context token SharePoint posts to the add-in, from the form or the query string.</summary>
        public static string GetContextTokenFromRequest(HttpRequest request)
        {
            foreach (var name in new[] { "AppContext", "AppContextToken", "AccessToken", "SPAppToken" })
            {
                if (!string.IsNullOrEmpty(request.Form[name])) return request.Form[name];
                if (!string.IsNullOrEmpty(request.QueryString[name])) return request.QueryString[name];
            }
            return null;
        }

        /// <summary>The realm (tenant id) of a site: the Realm setting, else one derived from the host.</summary>
        public static string GetRealmFromTargetUrl(Uri targetApplicationUri)
        {
            // The real TokenHelper gets the realm by sending an unauthenticated request to the
            // site and reading it from the returned challenge; this stub makes no request and uses
            // the Realm setting or a GUID hashed from the host.
            var realm = ConfigurationManager.AppSettings["Realm"];
            if (!string.IsNullOrEmpty(realm)) return realm;
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(targetApplicationUri.Host.ToLowerInvariant()))).ToString();
        }

        public static OAuth2AccessTokenResponse GetAppOnlyAccessToken(string clientId, string clientSecret, string targetPrincipalName, string targetHost, string targetRealm)
        {
            var expires = DateTime.UtcNow.AddHours(1);
            var token = Issue(clientSecret, clientId + "@" + targetRealm, targetPrincipalName + "/" + targetHost + "@" + targetRealm, null, expires);
            return new OAuth2AccessTokenResponse { AccessToken = token, ExpiresOn = expires };
        }

        public static ClientContext GetClientContextWithAccessToken(string targetUrl, string accessToken)
        {
            var context = new ClientContext(targetUrl);
            context.ExecutingWebRequest += (s, e) => e.WebRequestExecutor.WebRequest.Headers["Authorization"] = "Bearer " + accessToken;
            return context;
        }

        /// <summary>Reads the user of a context token and gives a context acting for that user on the target site.</summary>
        public static ClientContext GetClientContextWithContextToken(string targetUrl, string contextTokenString, string appHostUrl)
        {
            // Only the payload segment is read and the signature is not checked, unlike the real
            // TokenHelper, which validates the context token and then asks ACS for an access token
            // using its refresh token.
            var claims = Newtonsoft.Json.Linq.JObject.Parse(Decode(contextTokenString.Split('.')[1]));
            var target = new Uri(targetUrl);
            var realm = (string)claims["iss"] is string iss && iss.Contains("@") ? iss.Substring(iss.IndexOf('@') + 1) : GetRealmFromTargetUrl(target);
            var token = Issue(ClientSecret, ClientId + "@" + realm, SharePointPrincipal + "/" + target.Authority + "@" + realm, (string)claims["nameid"], DateTime.UtcNow.AddHours(1));
            return GetClientContextWithAccessToken(targetUrl, token);
        }

        public static string GetS2SAccessTokenWithWindowsIdentity(Uri targetApplicationUri, WindowsIdentity identity)
        {
            var realm = GetRealmFromTargetUrl(targetApplicationUri);
            return Issue(ClientSecret, ClientId + "@" + realm, SharePointPrincipal + "/" + targetApplicationUri.Authority + "@" + realm, identity?.Name, DateTime.UtcNow.AddHours(10));
        }

        public static ClientContext GetS2SClientContextWithWindowsIdentity(Uri targetApplicationUri, WindowsIdentity identity)
        {
            return GetClientContextWithAccessToken(targetApplicationUri.ToString(), GetS2SAccessTokenWithWindowsIdentity(targetApplicationUri, identity));
        }

        /// <summary>An HS256 JWT signed with the secret.</summary>
        static string Issue(string secret, string issuer, string audience, string nameId, DateTime expires)
        {
            long Epoch(DateTime d) => (long)(d - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            var payload = new Newtonsoft.Json.Linq.JObject { ["iss"] = issuer, ["aud"] = audience, ["nbf"] = Epoch(DateTime.UtcNow), ["exp"] = Epoch(expires) };
            if (!string.IsNullOrEmpty(nameId)) payload["nameid"] = nameId;
            var unsigned = Encode(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + Encode(Encoding.UTF8.GetBytes(payload.ToString(Newtonsoft.Json.Formatting.None)));
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? "")))
                return unsigned + "." + Encode(hmac.ComputeHash(Encoding.ASCII.GetBytes(unsigned)));
        }

        static string Encode(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static string Decode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')));
        }
    }
}
