using Zenlatro.Common;
using Microsoft.Azure.KeyVault.Core;
using Zenlatro.Common.Utilities;

namespace Zenlatro.Interchange.Services {
    /// <summary>
    /// This class Resolves AES.KEY or AES.SECRET from KeyVault. Key is used for At Rest encryption where as Secret is used for transient encryption
    /// Client Secret and OTP encryption. The Key or Secret is resolved at the start and save in a static private variable. If the secret cannot be resolved the unsecured secret key from AppSettings is used.
    /// </summary>
    internal static class KeyVaultResolver {
        /// <summary>
        /// Runs once on first use, so later setting changes are never seen; an exception here makes
        /// every later access fail.
        /// </summary>
        static KeyVaultResolver() {
            if (!string.IsNullOrEmpty(AppSettings.CryptoKeyVaultKeyUri) &&
                AppSettings.IsAtRestKeyEncryptionEnabled) {
                // The "as" cast leaves Key null when the result is not an IKey; it also stays null
                // when disabled.
                Key = KeyVaultUtility.GetKey(AppSettings.CryptoKeyVaultKeyUri) as IKey;
            }

            // Try to retrive the secret
            if (!string.IsNullOrEmpty(AppSettings.CryptoKeyVaultSecretUri) && AppSettings.IsClientSecretEncryptionEnabled) {
                Secret = KeyVaultUtility.GetSecret(AppSettings.CryptoKeyVaultSecretUri);
            }

            //Use un_secured if we do not get secured
            if (string.IsNullOrEmpty(Secret)) {
                // Also taken when the vault returns an empty secret.
                Secret = AppSettings.UnSecuredSecretKey;
            }
        }

        private static readonly IKey Key;
        private static readonly string Secret;

        internal static IKey GetKey() => Key;
        internal static string GetSecret() => Secret;
    }
}
