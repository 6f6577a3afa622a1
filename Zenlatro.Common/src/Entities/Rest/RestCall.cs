/*
 * Describes one outgoing HTTP request: URL, method, headers, body, and a retry policy of status
 * codes with a try count. Validate checks the required fields and the header and body rules for
 * each method. It also changes state: it upper-cases HttpMethod and clamps MaxTries. The Is*
 * checks compare exactly against the upper-case constants, so mixed-case input matches them only
 * after Validate has run. The copy constructor gives the copy its own header and retry-code
 * collections.
 */
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.Rest
{
    public class RestCall : IValidatable
    {

        public const string HeaderContentType = "Content-Type";
        public const string HeaderAccept = "Accept";
        public const string HeaderAuthorization = "Authorization";

        public const string HttpMethodGet = "GET";
        public const string HttpMethodDelete = "DELETE";
        public const string HttpMethodPost = "POST";
        public const string HttpMethodPut = "PUT";

        /// <summary>
        /// This is the ceiling Validate applies to MaxTries.
        /// </summary>
        public const uint MaxRestTries = 3;
        
        /// <summary>
        /// Validate overwrites this default, setting it to 0 when no retry codes are present.
        /// </summary>
        public uint MaxTries { get; set; } = 2;

        [Newtonsoft.Json.JsonConstructor]
        public RestCall()
        {

        }

        public RestCall(RestCall src)
        {
            // src must not be null.
            Url = src.Url;
            Contents = src.Contents;
            HttpMethod = src.HttpMethod;
            MaxTries = src.MaxTries;
            // Copies the header dictionary and retry codes so edits to the copy do not reach the source.
            Headers = (src.Headers ==null) ? null : new Dictionary<string, object>(src.Headers);
            RetryErrorResponseCodes = (src.RetryErrorResponseCodes == null) ? null : new HashSet<int>(src.RetryErrorResponseCodes);
        }

        public IDictionary<string, object> Headers { get; set; }

        public string Url { get; set; }

        public string Contents { get; set; }

        public string HttpMethod { get; set; }

        public ISet<int> RetryErrorResponseCodes { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var actionResponse = new ValidationResponse();

            actionResponse.CheckRequired(prefix + "Url", Url);
            actionResponse.CheckRequired(prefix + "Headers", Headers);

            if (actionResponse.CheckRequired(prefix + "HttpMethod", HttpMethod))
            {
                // This changes HttpMethod itself, for example "get" becomes "GET", so the
                // comparisons below and IsGet afterwards match.
                HttpMethod = HttpMethod.ToUpper();
                if (HttpMethodGet.Equals(HttpMethod) || HttpMethodDelete.Equals(HttpMethod))
                {
                    actionResponse.CheckIsTrue(string.IsNullOrEmpty(Contents), prefix + "Contents", "cannot be used with " + HttpMethod);
                    // Only GET must carry an Accept header; for DELETE the first operand is true,
                    // so the check passes.
                    actionResponse.CheckIsTrue(!HttpMethodGet.Equals(HttpMethod) || (Headers != null && Headers.ContainsKey(HeaderAccept))
                               , prefix + "Headers", HttpMethod + " request must contain an Accept header");
                }
                else
                {
                    // Any other method, such as "PATCH", is reported here as unsupported.
                    actionResponse.CheckIsTrue(HttpMethodPost.Equals(HttpMethod) || HttpMethodPut.Equals(HttpMethod), prefix + "HttpMethod", HttpMethod + " is not a supported HttpMethod");
                    actionResponse.CheckIsTrue(string.IsNullOrEmpty(Contents) || (Headers != null && Headers.ContainsKey(HeaderContentType))
                               , prefix + "Headers", "must contain a Content-Type header when Contents are provided");
                }
            }

            // Without retry codes, tries become 0; otherwise the value is capped at MaxRestTries.
            // For example, 5 with codes {503} becomes 3, and the default 2 stays 2.
            MaxTries = Validator.IsNullOrEmpty(RetryErrorResponseCodes) ? 0 : Math.Min(Math.Max(MaxTries, 0), MaxRestTries);

            return actionResponse;
        }

        public void AddHeader(string name, object value)
        {
            if (Headers == null)
            {
                Headers = new Dictionary<string, object>();
            }
            // When Headers is a Dictionary, adding a name that is already present throws, unlike
            // KVDictionary.Add.
            Headers.Add(name, value);
        }

        public bool IsGet()
        {
            // The comparison is exact and case-sensitive, so "get" set without running Validate
            // returns false.
            return HttpMethodGet == HttpMethod;
        }

        public bool IsPost()
        {
            return HttpMethodPost == HttpMethod;
        }

        public bool IsPut()
        {
            return HttpMethodPut == HttpMethod;
        }

        public bool IsDelete()
        {
            return HttpMethodDelete == HttpMethod;
        }

        public void AddRetryErrorResponseCode(int code)
        {
            if (RetryErrorResponseCodes == null) RetryErrorResponseCodes = new HashSet<int>();
            RetryErrorResponseCodes.Add(code);
        }

        /// <summary>
        /// Returns false when no retry codes are set.
        /// </summary>
        public bool CanRetryErrorResponseCode(int statusCode)
        {
            return RetryErrorResponseCodes != null && RetryErrorResponseCodes.Contains(statusCode);
        }


        public override string ToString()
        {
            return HttpMethod + ": " + Url;
        }

    }
}
