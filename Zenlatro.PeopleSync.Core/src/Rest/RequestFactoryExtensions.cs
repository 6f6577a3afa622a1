/*
 * Builds RestSharp clients and requests from an Endpoint: the client gets its BaseUri and the
 * request its Resource and method.
 */
using RestSharp;
using System;

namespace Zenlatro.PeopleSync.Core.Rest
{
	public static class RequestFactoryExtensions
	{
		public static RestClient CreateClient(this IRequestFactory factory, Endpoint endpoint)
		{
			// An Endpoint built from an empty URL has a null BaseUri, which the Uri constructor
			// rejects.
			return factory.CreateClient(new Uri(endpoint.BaseUri));
		}

		public static RestRequest CreateRequest(this IRequestFactory factory, Endpoint endpoint)
		{
			// With no method given, the request defaults to GET.
			return CreateRequest(factory, endpoint, Method.Get);
		}

		public static RestRequest CreateRequest(this IRequestFactory factory, Endpoint endpoint,
			Method method)
		{
			var request = factory.CreateRequest();
			request.Resource = endpoint.Resource;
			request.Method = method;

			return request;
		}
	}
}
