using System;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Splits a URL into base and resource path; an empty URL leaves both null and a malformed one
    /// throws.
    /// </summary>
    public class Endpoint
    {
        public Endpoint(string endpointUrl)
        {
            Uri = endpointUrl;
            if (string.IsNullOrEmpty(Uri)) return;
            var resourceURi = new Uri(endpointUrl);
            // PathAndQuery is removed only at its own position, just before any fragment, so the
            // rest of the URL is kept as is.
            var absoluteUri = new Uri(endpointUrl).AbsoluteUri;
            BaseUri = absoluteUri.Remove(
                absoluteUri.Length - resourceURi.Fragment.Length - resourceURi.PathAndQuery.Length,
                resourceURi.PathAndQuery.Length);
            Resource = resourceURi.PathAndQuery;
        }

        public string BaseUri { get; set; }

        public string Resource { get; set; }

        public string Uri { get; set; }
    }
}
