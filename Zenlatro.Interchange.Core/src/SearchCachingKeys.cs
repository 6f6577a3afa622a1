using static Zenlatro.Common.AppManager;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core.Utilities;

namespace Zenlatro.Interchange.Core
{
    /* [Overview]
     * Purpose: Class to handle caching keys for search in various scenarios that require consumption and/or generation of caching keys throughout the system.
     */
    public static class SearchCachingKeys
    {
        /// <summary>
        /// All search keys live under "zenlatro:search:", apart from the general keys under
        /// "zenlatro:".
        /// </summary>
        public static readonly string Prefix = "zenlatro:search:";

        public static string Get(params object[] keys)
        {
            return string.Format("{0}lang:{1}:{2}", Prefix, Cookie.GetLanguageId(), string.Join(":", keys));
        }

        public static string Get<T>(T t, params object[] keys)
        {
            // The hash of t separates entries for different query objects that share the same
            // keys.
            return string.Format("{0}lang:{1}:{2}:{3}", Prefix, Cookie.GetLanguageId(), string.Join(":", keys), CommonUtility.GetHash(t));
        }

        public static string GetWithSiteId<T>(T t, params object[] keys)
        {
            return string.Format("{0}site:{1}:lang:{2}:{3}:{4}", Prefix, CoreUtility.GetPipedSiteIdWebId(), Cookie.GetLanguageId(), string.Join(":", keys), CommonUtility.GetHash(t));
        }

        public static string GetWithSiteIdNoHashLanguageParam(string languageId, params object[] keys)
        {
            // The language is taken from the argument rather than the cookie, so keys for a
            // language other than the request's can be built.
            return Prefix + "site:" + CoreUtility.GetPipedSiteIdWebId() + ":lang:" + languageId + ":" + string.Join(":", keys);
        }

        public static string GetWithSiteIdNoHash(params object[] keys)
        {
            // Same shape as GetWithSiteId but without the hash. Use it when the keys alone
            // identify the entry.
            return string.Format("{0}site:{1}:lang:{2}:{3}", Prefix, CoreUtility.GetPipedSiteIdWebId(), Cookie.GetLanguageId(), string.Join(":", keys));
        }

        public static string GetNoPrefix(params object[] keys)
        {
            return string.Join(":", keys);
        }

    }
}
