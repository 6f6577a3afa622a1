/*
 * Splits an endpoint URL into a base part and a resource part, and keeps the original string in
 * Uri.
 */
using System;
using Zenlatro.Common.Utilities;

namespace Zenlatro.Common.Entities
{
    public class Endpoint
    {
        public Endpoint(string endpointUrl)
        {
            Uri = endpointUrl;
            // Null or empty input leaves BaseUri and Resource null. Otherwise a relative or
            // malformed URL makes the Uri constructor throw.
            if (string.IsNullOrEmpty(Uri)) return;
            var resourceURi = new Uri(endpointUrl);
            // The URL without its path and query: scheme, host and any fragment.
            BaseUri = CommonUtility.GetSafeHostUri(resourceURi) + resourceURi.Fragment;
            Resource = resourceURi.PathAndQuery;
        }

        public string BaseUri { get; set; }

        public string Resource { get; set; }

        public string Uri { get; set; }
    }
}
