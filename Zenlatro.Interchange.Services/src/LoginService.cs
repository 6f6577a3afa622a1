/*
 * Signs a user in to a SharePoint host by a route chosen from the configured auth mode: NTLM
 * through a high-trust helper when the user name carries a domain, otherwise claims helpers for
 * PING, ADFS or SharePoint Online, an ADFS token post, or cached tokens for mail clients. Each
 * public entry stores its arguments in instance fields that the private helpers then read, so an
 * instance keeps the state of its last call. When a claims helper returns no cookie container, the
 * code falls back to loading the web through GetClientContext and counts a successful query as
 * signed in.
 */
using Zenlatro.Common;
using Zenlatro.Infrastructure.SharePoint.Authentication;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Logging;
using System;
using Microsoft.SharePoint.Client;

namespace Zenlatro.Interchange.Services
{
    public class LoginService : BaseService, ILoginService
    {
        /// <summary>
        /// Set only by SignIn when the user name contains a backslash, and not reset by later calls
        /// on the same instance.
        /// </summary>
        private string _domain;
        private string _host;
        private string _password;
        private string _userName;
        private string _wa;
        private string _wctx;
        private string _wresult;


        public bool SignIn(string host, string userName, string password)
        {
            _host = host;
            _userName = userName;
            _password = password;
            // Outside ADFS mode, "corp\jdoe" becomes domain "corp" and user "jdoe", and having a
            // domain sends the call to NTLM. In ADFS mode the whole name goes to the claims
            // helper.
            if (!AppSettings.GetAuthMode().Equals("ADFS", StringComparison.InvariantCultureIgnoreCase))
            {
                if (_userName.Contains("\\"))
                {
                    _domain = _userName.Split('\\')[0];
                    _userName = _userName.Split('\\')[1];
                }
            }
            // No domain means claims sign-in, so any name without a backslash never reaches NTLM.
            return string.IsNullOrEmpty(_domain) ? SignInUsingClaims() : SignInUsingNtlm();
        }

        public bool SignInViaToken(string host, string wa, string wctx, string wresult)
        {
            _host = host;
            _wa = wa;
            _wctx = wctx;
            _wresult = wresult;
            return SignInUsingToken();
        }

        /// <summary>
        /// When password is empty and a token id is given, the result is only whether that id is in
        /// the mode's IdCache, with no sign-in attempt. Otherwise a caching helper is built under
        /// that id. The mode switch here is case-sensitive, and any value other than "PING" or
        /// "ADFS" falls to SharePoint Online.
        /// </summary>
        public bool SignInFromMailClient(string host, string userName, string password, string tokenIdentifier)
        {
            _host = host;
            _userName = userName;
            _password = password;
            switch (AppSettings.GetAuthMode())
            {
                case "PING":
                    {
                        if (string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(tokenIdentifier))
                        {
                            return PINGClaimsHelper.IdCache.ContainsKey(tokenIdentifier);
                        }
                        var client = new PINGClaimsHelper(_host, _userName, _password, useCache: true, tokenIdentifier: tokenIdentifier);
                        if (client.CookieContainer != null)
                        {
                            return true;
                        }
                        break;
                    }
                case "ADFS":
                    {
                        if (string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(tokenIdentifier))
                        {
                            return ADFSClaimsHelper.IdCache.ContainsKey(tokenIdentifier);
                        }
                        var client = new ADFSClaimsHelper(_host, _userName, _password, useCache: true, tokenIdentifier: tokenIdentifier);
                        if (client.CookieContainer != null)
                        {
                            return true;
                        }
                        break;
                    }
                default:
                    {
                        if (string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(tokenIdentifier))
                        {
                            return SpOnlineClaimsHelper.IdCache.ContainsKey(tokenIdentifier);
                        }
                        var client = new SpOnlineClaimsHelper(_host, _userName, _password, useCache: true, tokenIdentifier: tokenIdentifier,
                            sharepointAppId: AppSettings.GetTenantConfig().SharePointAppId);
                        if (client.CookieContainer != null)
                        {
                            return true;
                        }
                        break;
                    }
            }
            // Reached only when the helper produced no cookie container; any exception from the
            // query is logged and reported as failure.
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    ctx.Load(ctx.Web);
                    ctx.ExecuteQuery("LoginService.SignInFromMailClient");
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the token id from the cache of the current mode; an id that is not present, or
        /// any exception, gives false.
        /// </summary>
        public bool SignOutFromMailClient(string tokenIdentifier)
        {
            try
            {
                switch (AppSettings.GetAuthMode())
                {
                    case "PING":
                        return PINGClaimsHelper.IdCache.Remove(tokenIdentifier);
                    case "ADFS":
                        return ADFSClaimsHelper.IdCache.Remove(tokenIdentifier);
                    default:
                        return SpOnlineClaimsHelper.IdCache.Remove(tokenIdentifier);
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Only "IDP" and "ADFS" modes produce a URL; every other mode returns an empty string.
        /// </summary>
        public string GetRedirectedUrl(string host)
        {
            string redirectedUrl = "";
            _host = host;
            switch (AppSettings.GetAuthMode())
            {
                case "IDP":
                case "ADFS":
                    {
                        var client = new ADFSClaimsHelper(_host);                       
                        redirectedUrl = client.GetRedirectedUrl();
                        break;
                        }
            }
            return redirectedUrl;
        }

        /// <summary>
        /// Uses the ADFS helper with the posted wa, wctx and wresult values whatever the configured
        /// mode is, then falls back to a query like the other claims paths.
        /// </summary>
        private bool SignInUsingToken()
        {
            var client = new ADFSClaimsHelper(_host, _wa, _wctx, _wresult);
            if (client.CookieContainer != null)
            {
                return true;
            }
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    ctx.Load(ctx.Web);
                    ctx.ExecuteQuery("LoginService.SignInUsingToken");
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same mode choice as SignInFromMailClient but without token caching.
        /// </summary>
        private bool SignInUsingClaims()
        {
            switch (AppSettings.GetAuthMode())
            {
                case "PING":
                    {
                        var client = new PINGClaimsHelper(_host, _userName, _password);
                        if (client.CookieContainer != null)
                        {
                            return true;
                        }
                        break;
                    }
                case "ADFS":
                    {
                        var client = new ADFSClaimsHelper(_host, _userName, _password);
                        if (client.CookieContainer != null)
                        {
                            return true;
                        }
                        break;
                    }
                default:
                    {
                        var client = new SpOnlineClaimsHelper(_host, _userName, _password, sharepointAppId: AppSettings.GetTenantConfig().SharePointAppId);
                        if (client.CookieContainer != null)
                        {
                            return true;
                        }
                        break;
                    }
            }
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    ctx.Load(ctx.Web);
                    ctx.ExecuteQuery("LoginService.SignInUsingClaims");
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                return false;
            }
            return true;
         }

        /// <summary>
        /// Returns the helper's own result; unlike the claims paths there is no fallback query.
        /// </summary>
        private bool SignInUsingNtlm()
        {
            var client = new SpHighTrustHelper(_host, _domain, _userName, _password);
            return client.IsLoggedIn();
        }
    }
}
