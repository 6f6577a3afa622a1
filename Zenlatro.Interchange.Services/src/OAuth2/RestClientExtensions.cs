using System.Threading.Tasks;
using RestSharp;
using Zenlatro.Interchange.Services.OAuth2;

namespace Zenlatro.Interchange.Services
{
    public static class RestClientExtensions
    {
        /// <summary>
        /// Runs the request; a transport failure is rethrown and a non-success status becomes an
        /// UnexpectedResponseException carrying the response.
        /// </summary>
        public static async Task<IRestResponse> ExecuteAndVerify(this IRestClient client, IRestRequest request)
        {
            var response = await client.ExecuteAsync(request);
            if (response.ResponseStatus != ResponseStatus.Completed && response.ErrorException != null)
            {
                throw response.ErrorException;
            }
            if (!response.IsSuccessful)
            {
                throw new UnexpectedResponseException(response, response.StatusCode);
            }
            return response;
        }
    }
}
