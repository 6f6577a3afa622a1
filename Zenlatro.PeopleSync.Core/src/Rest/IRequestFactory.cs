/*
 * Builds RestSharp clients bound to a base URI, and new requests to send with them.
 */
using System;
using RestSharp;

namespace Zenlatro.PeopleSync.Core.Rest;

public interface IRequestFactory
{
    RestClient CreateClient(Uri baseUri);
    RestRequest CreateRequest();
}
