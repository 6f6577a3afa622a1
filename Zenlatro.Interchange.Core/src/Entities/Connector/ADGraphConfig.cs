using System;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    /// <summary>
    /// App credentials and endpoints used for Azure AD Graph calls.
    /// </summary>
    public class ADGraphConfig
    {
        public ADGraphConfig(Dictionary<string, string> configuration)
        {

            // The SubscriptionId, ClientId and AADClientSecret keys must all be present; a missing
            // one makes the indexer throw KeyNotFoundException.
            TenantId = configuration["SubscriptionId"];
            ClientId = configuration["ClientId"];
            ClientSecret = configuration["AADClientSecret"];

            //generally use the same client id as user authn. This is the client Id duplicate for user authn. 
            ClientIdForUserAuthn = ClientId;

            AuthString = "https://login.microsoftonline.com/" + TenantId;

            // determine url for graph calls. It's generally available as a customer config. But the user can also supply a URL
            ResourceUrl = configuration.ContainsKey("ResourceUrl") ? configuration["ResourceUrl"] : "https://graph.windows.net";

        }

        /// <summary>
        /// constructor to create an instance for the class
        /// </summary>
        public ADGraphConfig(string subscriptionId, string clientId, string clientSecret, string resourceUrl)
        {

            TenantId = subscriptionId;
            ClientId = clientId;
            ClientSecret = clientSecret;

            //generally use the same client id as user authn. This is the client Id duplicate for user authn. 
            ClientIdForUserAuthn = ClientId;
            AuthString = "https://login.microsoftonline.com/" + TenantId;

            // determine url for graph calls. It's generally available as a customer config. But the user can also supply a URL
            ResourceUrl = !string.IsNullOrEmpty(resourceUrl) ? resourceUrl : "https://graph.windows.net";
        }

        public String TenantId { get; }
        public String ClientId { get; }
        public String ClientSecret { get; }
        public String ClientIdForUserAuthn { get; }
        public String AuthString { get; }
        public String ResourceUrl { get; }
    }
}
