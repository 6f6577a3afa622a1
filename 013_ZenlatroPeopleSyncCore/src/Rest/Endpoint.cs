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

			// A null or empty address leaves BaseUri and Resource null.
			if (string.IsNullOrEmpty(Uri))
			{
				return;
			}

			var absoluteUri = new Uri(endpointUrl);
			// PathAndQuery is removed only at its own position, just before any fragment.
			var text = absoluteUri.AbsoluteUri;
			BaseUri = text.Remove(text.Length - absoluteUri.Fragment.Length - absoluteUri.PathAndQuery.Length, absoluteUri.PathAndQuery.Length);
			Resource = absoluteUri.PathAndQuery;
		}

		public string BaseUri { get; set; }
		public string Resource { get; set; }
		public string Uri { get; set; }
	}
}
