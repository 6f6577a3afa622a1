/*
 * Splits an absolute endpoint URL into a base address and a resource for building REST clients and
 * requests. An empty URL sets only Uri.
 */
using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Zenlatro.PeopleSync.Core.Test")]
namespace Zenlatro.PeopleSync.Core.Rest
{
	public class Endpoint
	{
		public Endpoint(string endpointUrl)
		{
			Uri = endpointUrl;

			if (string.IsNullOrEmpty(Uri))
			{
				// BaseUri and Resource stay null here.
				return;
			}

			// A relative or malformed URL makes the Uri constructor throw.
			var absoluteUri = new Uri(endpointUrl);
			// The URL without its path and query: scheme, host and any fragment.
			BaseUri = absoluteUri.GetLeftPart(UriPartial.Authority) + absoluteUri.Fragment;
			// Resource keeps the query string, for example "/api/v1?x=1".
			Resource = absoluteUri.PathAndQuery;
		}

		public string BaseUri { get; set; }
		public string Resource { get; set; }
		public string Uri { get; set; }
	}
}
