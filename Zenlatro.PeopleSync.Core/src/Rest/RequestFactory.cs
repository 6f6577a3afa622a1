/*
 * The default IRequestFactory: creates RestSharp clients bound to a base URI, and bare requests
 * for callers to configure.
 */
using RestSharp;
using System;

namespace Zenlatro.PeopleSync.Core.Rest
{
	public class RequestFactory : IRequestFactory
	{
		public RestClient CreateClient(Uri baseUri)
		{
			return new RestClient(baseUri);
		}

		public RestRequest CreateRequest()
		{
			return new RestRequest();
		}
	}
}
