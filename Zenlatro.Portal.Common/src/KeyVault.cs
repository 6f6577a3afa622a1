using Azure.Identity;
using Azure.Security.KeyVault.Secrets;

namespace Zenlatro.Portal.Common
{
    public class KeyVault
    {
        public static string GetSecret(string secretIdentifier)
        {
            // Expects a full secret URI; when it names no version, the latest version is fetched.
            KeyVaultSecretIdentifier secretId = new KeyVaultSecretIdentifier(new Uri(secretIdentifier));
            var secret = new SecretClient(secretId.VaultUri, new DefaultAzureCredential()).GetSecret(secretId.Name, secretId.Version);
            return secret.Value.Value;
        }
    }
}
