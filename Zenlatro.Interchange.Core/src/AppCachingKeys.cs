/*
 * Builds colon-separated cache key strings that all start with the shared Prefix, except
 * GetNoPrefix. Depending on the method, the key also carries the current language id, read through
 * AppManager.Cookie, and a piped site/web id from CoreUtility. The caller's key parts come after
 * these, and the generic overload adds a hash of an object at the end.
 */
using Zenlatro.Common;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core.Utilities;

namespace Zenlatro.Interchange.Core
{
    public static class AppCachingKeys
    {
        #region Public Properties

        public static readonly string  Prefix = "zenlatro:apps:";

        #endregion

        #region Public Methods

        public static string Get(params object[] keys)
        {
            // For example, with language id 1033 and keys ("menu", 5), this gives
            // "zenlatro:apps:lang:1033:menu:5".
            return $"{Prefix}lang:{AppManager.Cookie.GetLanguageId()}:{string.Join(":", keys)}";
        }

        public static string Get<T>(T t, params object[] keys)
        {
            // The hash of t comes last, so keys built from different values of t with the same
            // parts differ only in that last segment.
            return $"{Prefix}lang:{AppManager.Cookie.GetLanguageId()}:{string.Join(":", keys)}:{CommonUtility.GetHash(t)}";
        }

        public static string GetWithSiteId(params object[] keys)
        {
            return $"{Prefix}site:{CoreUtility.GetPipedSiteIdWebId()}:lang:{AppManager.Cookie.GetLanguageId()}:{string.Join(":", keys)}";
        }

        public static string GetWithSiteIdNoLanguage(params object[] keys)
        {
            return $"{Prefix}site:{CoreUtility.GetPipedSiteIdWebId()}:{string.Join(":", keys)}";
        }

        public static string GetWithRootSiteIdNoLanguage(params object[] keys)
        {
            // Uses the root site's piped id rather than the current site's, so every site under
            // one root shares these keys.
            return $"{Prefix}site:{CoreUtility.GetPipedSiteIdWebIdForRoot()}:{string.Join(":", keys)}";
        }

        public static string GetNoPrefix(params object[] keys)
        {
            // With no keys this returns an empty string.
            return string.Join(":", keys);
        }
        #endregion
    }

   
}
