/*
 * Builds Key Vault access from app settings: the credentials are read on every property access, so
 * the choice between client credentials and managed identity is made again on each call. GetSecret
 * hands the work to the shared Key Vault utility, while GetKey builds a KeyVaultClient with the
 * matching token source and wraps it in a KeyVaultKey. That class implements IKey by sending every
 * operation to the vault under its key identifier, filling in default algorithms when a caller
 * passes none.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.KeyVault;
using Microsoft.Azure.KeyVault.Core;
using Microsoft.Azure.KeyVault.WebKey;
using Microsoft.Azure.Services.AppAuthentication;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Zenlatro.Common;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Reads secrets and keys from Key Vault by their full URI, signing in with the KeyVaultClientId
    /// and KeyVaultClientSecret settings, or with the managed identity when both are empty.
    /// </summary>
    internal static class KeyVaultUtility
    {
        /// <summary>
        /// These values are read from settings on every access, with an empty string when a setting
        /// is missing.
        /// </summary>
        private static string ClientId => AppSettings.GetString("KeyVaultClientId", "");
        private static string ClientSecret => AppSettings.GetString("KeyVaultClientSecret", "");
        /// <summary>
        /// The managed identity is used only when both settings are empty. If only one is set,
        /// client credentials are used with the other one blank.
        /// </summary>
        private static bool UseMsi => string.IsNullOrEmpty(ClientId) && string.IsNullOrEmpty(ClientSecret);

        public static string GetSecret(string secretUri)
        {
            return new Zenlatro.AzureKeyVault.Utility(ClientId, ClientSecret).GetSecret(secretUri, UseMsi);
        }

        public static object GetKey(string keyUri)
        {
            // Each call builds a new client. With the managed identity, tokens come from
            // AzureServiceTokenProvider; otherwise they come from GetToken.
            var client = UseMsi
                ? new KeyVaultClient(new KeyVaultClient.AuthenticationCallback(new AzureServiceTokenProvider().KeyVaultTokenCallback))
                : new KeyVaultClient(GetToken);
            return new KeyVaultKey(client, keyUri);
        }

        private static async Task<string> GetToken(string authority, string resource, string scope)
        {
            // KeyVaultClient calls this with the authority and resource of the vault's challenge.
            // Only those two are used, together with the configured client credentials.
            var result = await new AuthenticationContext(authority).AcquireTokenAsync(resource, new ClientCredential(ClientId, ClientSecret));
            return result.AccessToken;
        }
    }

    /// <summary>
    /// A Key Vault key: every operation runs in the vault, the key never leaves it.
    /// </summary>
    internal class KeyVaultKey : IKey
    {
        private readonly KeyVaultClient _client;

        /// <summary>
        /// kid is the key URI given to GetKey, and every vault call is addressed by it.
        /// </summary>
        public KeyVaultKey(KeyVaultClient client, string kid)
        {
            _client = client;
            Kid = kid;
        }

        public string Kid { get; }
        public string DefaultEncryptionAlgorithm => JsonWebKeyEncryptionAlgorithm.RSAOAEP;
        public string DefaultKeyWrapAlgorithm => JsonWebKeyEncryptionAlgorithm.RSAOAEP;
        public string DefaultSignatureAlgorithm => JsonWebKeySignatureAlgorithm.RS256;

        public async Task<byte[]> DecryptAsync(byte[] ciphertext, byte[] iv, byte[] authenticationData = null, byte[] authenticationTag = null, string algorithm = null, CancellationToken token = default)
        {
            // Only the key id, the algorithm and the ciphertext reach the vault. With no
            // algorithm, RSA-OAEP is used.
            return (await _client.DecryptAsync(Kid, algorithm ?? DefaultEncryptionAlgorithm, ciphertext, token)).Result;
        }

        public async Task<Tuple<byte[], byte[], string>> EncryptAsync(byte[] plaintext, byte[] iv, byte[] authenticationData = null, string algorithm = null, CancellationToken token = default)
        {
            algorithm = algorithm ?? DefaultEncryptionAlgorithm;
            // The tag slot is null, and the algorithm is returned so the caller can record which
            // one encrypted the data.
            return Tuple.Create((await _client.EncryptAsync(Kid, algorithm, plaintext, token)).Result, (byte[])null, algorithm);
        }

        public async Task<Tuple<byte[], string>> WrapKeyAsync(byte[] key, string algorithm = null, CancellationToken token = default)
        {
            algorithm = algorithm ?? DefaultKeyWrapAlgorithm;
            return Tuple.Create((await _client.WrapKeyAsync(Kid, algorithm, key, token)).Result, algorithm);
        }

        public async Task<byte[]> UnwrapKeyAsync(byte[] encryptedKey, string algorithm = null, CancellationToken token = default)
        {
            return (await _client.UnwrapKeyAsync(Kid, algorithm ?? DefaultKeyWrapAlgorithm, encryptedKey, token)).Result;
        }

        public async Task<Tuple<byte[], string>> SignAsync(byte[] digest, string algorithm, CancellationToken token = default)
        {
            algorithm = algorithm ?? DefaultSignatureAlgorithm;
            return Tuple.Create((await _client.SignAsync(Kid, algorithm, digest, token)).Result, algorithm);
        }

        public async Task<bool> VerifyAsync(byte[] digest, byte[] signature, string algorithm, CancellationToken token = default)
        {
            // A null algorithm falls back to RS256, the same default SignAsync uses.
            return await _client.VerifyAsync(Kid, algorithm ?? DefaultSignatureAlgorithm, digest, signature);
        }

        /// <summary>
        /// Nothing is released here, and the client passed in is not disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
