/*
 * Copies the SharePoint context token and host URL from the current HTTP request into session
 * state, and returns values from the context that ObjectFactory.GetContext supplies. Both public
 * getters call ParseContextToken first, so that a token arriving on this request is stored before
 * the context is read.
 */
using Zenlatro.Common;
using Zenlatro.Infrastructure.SharePoint;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Logging;
using System.Security.Cryptography;
using System.Web;
using Microsoft.SharePoint.Client;

namespace Zenlatro.Interchange.Services
{
    public static class ContextUtility
    {
        private static readonly object _context = new object();

        public static string GetSpHostUrl(bool includeConfig = true)
        {
            ParseContextToken();
            return ObjectFactory.GetContext(includeConfig).SPHostUrl;
        }

        public static string GetContextToken(bool includeConfig = true)
        {
            ParseContextToken();
            return ObjectFactory.GetContext(includeConfig).SPAppToken;
        }

        private static void ParseContextToken()
        {
            TraceEvents.Log.Debug("ParseContextToken (1)");
            if (HttpContext.Current.Request != null)
            {
                var contextToken = TokenHelper.GetContextTokenFromRequest(HttpContext.Current.Request);
                TraceEvents.Log.Debug("ParseContextToken (2) / contextToken present = " + (contextToken != null)
                    + " / spAppToken present = " + (HttpContext.Current.Request.Form["SPAppToken"] != null)
                    + " / spToken present = " + !string.IsNullOrEmpty(AppManager.SessionState.Get<string>("SPToken")));

                // Stores when a token was found and the session holds no "SPToken" yet, or
                // whenever the form has an "SPAppToken" field, which overwrites earlier values. A
                // later request that carries a token but no form field leaves the session as it
                // is.
                if ( (contextToken != null && string.IsNullOrEmpty(AppManager.SessionState.Get<string>("SPToken")))
                    || ( HttpContext.Current.Request.Form["SPAppToken"] != null) )
                {
                    // A single static lock object, so the two session writes from concurrent
                    // requests do not interleave.
                    lock (_context)
                    {
                        AppManager.SessionState.Put("SPToken", contextToken);
                        AppManager.SessionState.Put("SPHostUrl", HttpContext.Current.Request["SPHostUrl"]);
                        TraceEvents.Log.Debug("ParseContextToken (4)");
                    }
                }
            }
            TraceEvents.Log.Debug("ParseContextToken (5)");
        }
    }
}
