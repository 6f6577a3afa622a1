/*
 * Builds the configuration and credentials needed to call the Azure AD Graph API as the
 * application itself. GetGraphConfig and GetI365DirectoryConfiguration each produce an
 * ADGraphConfig: the first from the connector's cached settings plus the tenant configuration, the
 * second from a configuration dictionary kept in the application cache.
 * GetActiveDirectoryClientAsApplication turns such a config into a Graph client. The client's
 * token callback runs GetTokenForApplication, which obtains a token through the client-credentials
 * flow using the config's client id and secret.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Interfaces;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Services.OAuth2;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Azure.ActiveDirectory.GraphClient;

namespace Zenlatro.Interchange.Services
{
    public class AuthenticationHelper
    {

        /// <summary>
        /// Uses the OAuth2 Client Credential to provide a token allowing the application to authenticate to Azure Active Directory and
        /// access all users within the tenant.
        /// </summary>
        /// <param name="config">The graph configuration to authenticate with</param>
        /// <returns>The access token</returns>
        public static async Task<string> GetTokenForApplication(ADGraphConfig config)
        {
            // Passing false turns off authority validation, so config.AuthString is used as the
            // authority exactly as given.
            AuthenticationContext authenticationContext = new AuthenticationContext(config.AuthString, false);

            // Config for OAuth client credentials 
            ClientCredential clientCred = new ClientCredential(config.ClientId,
            config.ClientSecret);

            // The token is requested for config.ResourceUrl with only the application's id and
            // secret, so no signed-in user is involved.
            AuthenticationResult authenticationResult = await authenticationContext.AcquireTokenAsync(config.ResourceUrl, clientCred);

            return authenticationResult.AccessToken;
        }
        public static ActiveDirectoryClient GetActiveDirectoryClientAsApplication(ADGraphConfig config)
        {
            Uri servicePointUri = new Uri(config.ResourceUrl);
            Uri serviceRoot = new Uri(servicePointUri, config.TenantId);
            // The client runs this delegate when it needs a token, so every such call goes through
            // GetTokenForApplication again.
            return new ActiveDirectoryClient(serviceRoot,
                async () => await GetTokenForApplication(config));
        }
        public static ADGraphConfig GetGraphConfig(string uniqueId)
        {
            var connectorService = ObjectFactory.Get<IConnectorService>();
            var connectorConfig = connectorService.GetConfigurationFromCache(uniqueId);
            // Stays "default" when no entry is titled "subscriptionid" in any letter case. If
            // several entries match, the last one wins.
            string subscriptionId = "default";
            foreach (var digiConfig in connectorConfig)
            {
                if (digiConfig.Title.ToLower() == "subscriptionid")
                {
                    subscriptionId = digiConfig.Value;
                }
            }

            var tenantConfig = TenantProvider.GetConfig(true);

            // The token resource is the graph URI's bare origin (scheme and host), so a graph URI
            // with path "/abc?x=1" is used without them.
            var resourceUrl = tenantConfig.GraphResourceId;
            // The subscription id found above is the first constructor argument, and the client
            // id, secret and graph resource come from the tenant configuration.
            return new ADGraphConfig(subscriptionId, tenantConfig.ClientId, tenantConfig.ClientSecret, resourceUrl);
        }
        public static ADGraphConfig GetI365DirectoryConfiguration(IConnectorService connectorService)
        {
            // On a cache miss the dictionary is loaded from the connector service and stored under
            // the same key. Later callers then get the cached instance without calling the service
            // again.
            var dictResult = AppManager.Caching.Get<Dictionary<string, string>>(InterChangeKeys.GetDirectoryConfigCacheKey(), false);
            if (dictResult == null)
            {
                dictResult = connectorService.GetConfiguration();
                AppManager.Caching.Add(InterChangeKeys.GetDirectoryConfigCacheKey(), dictResult, false);
            }


            return GetGraphConfiguration(dictResult);
        }
        private static ADGraphConfig GetGraphConfiguration(Dictionary<string, string> configuration)
        {
            return new ADGraphConfig(configuration);
        }
    }
}
