using System;

namespace Zenlatro.Common.Utilities
{
    public static partial class CommonUtility
    {
        /// <summary>
        /// Scheme, host and any non-default port of the address, with no path or trailing slash,
        /// e.g. "https://graph.microsoft.com" for "https://graph.microsoft.com/v1.0/me".
        /// </summary>
        public static string GetSafeHostUri(Uri uri)
        {
            return uri.GetLeftPart(UriPartial.Authority);
        }
    }
}
