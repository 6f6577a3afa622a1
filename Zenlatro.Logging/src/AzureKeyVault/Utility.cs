using Microsoft.Azure.KeyVault;
using Microsoft.Azure.Services.AppAuthentication;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Threading.Tasks;

namespace Zenlatro.AzureKeyVault
{
    /// <summary>
    /// Reads a Key Vault secret by its full URI, signing in with the app's client id and secret,
    /// or with the managed identity when useMsi is set.
    /// </summary>
    public class Utility
    {
        private readonly string clientId;
        private readonly string clientSecret;

        public Utility(string clientId, string clientSecret)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        public string GetSecret(string secretUri, bool useMsi)
        {
            var client = useMsi
                ? new KeyVaultClient(new KeyVaultClient.AuthenticationCallback(new AzureServiceTokenProvider().KeyVaultTokenCallback))
                : new KeyVaultClient(new KeyVaultClient.AuthenticationCallback(GetToken));
            return client.GetSecretAsync(secretUri).GetAwaiter().GetResult().Value;
        }

        private async Task<string> GetToken(string authority, string resource, string scope)
        {
            var result = await new AuthenticationContext(authority).AcquireTokenAsync(resource, new ClientCredential(clientId, clientSecret));
            return result.AccessToken;
        }
    }
}
