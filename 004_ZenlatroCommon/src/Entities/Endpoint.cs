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
            // Removing PathAndQuery by replace also strips any other occurrence of that text in
            // the URL.
            BaseUri = new Uri(endpointUrl).AbsoluteUri
                .Replace(resourceURi.PathAndQuery, "");
            Resource = resourceURi.PathAndQuery;
        }

        public string BaseUri { get; set; }

        public string Resource { get; set; }

        public string Uri { get; set; }
    }
}
