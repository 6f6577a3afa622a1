/*
 * Creates RestSharp clients and requests through an interface so callers can swap them. The
 * extensions set the base URL, resource and method from an Endpoint.
 */
using Zenlatro.Common.Entities;
using System;
using RestSharp;

namespace Zenlatro.Interchange.Services.OAuth2
{
    public class RequestFactory : IRequestFactory
    {
        public IRestClient CreateClient()
        {
            return new RestClient();
        }
        
        public IRestRequest CreateRequest()
        {
            return new RestRequest();
        }
    }

    public interface IRequestFactory
    {
        IRestClient CreateClient();
        IRestRequest CreateRequest();
    }

    public static class RequestFactoryExtensions
    {
        public static IRestClient CreateClient(this IRequestFactory factory, Endpoint endpoint)
        {
            var client = factory.CreateClient();
            // new Uri throws if endpoint.BaseUri is not a valid absolute URI.
            client.BaseUrl = new Uri(endpoint.BaseUri);
            return client;
        }

        public static IRestRequest CreateRequest(this IRequestFactory factory, Endpoint endpoint)
        {
            // Requests without an explicit method default to GET.
            return CreateRequest(factory, endpoint, Method.GET);
        }

        public static IRestRequest CreateRequest(this IRequestFactory factory, Endpoint endpoint, Method method)
        {
            var request = factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = method;
            return request;
        }
    }
}
