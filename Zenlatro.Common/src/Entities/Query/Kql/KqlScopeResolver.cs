/*
 * Turns a scope into a content-source name. A blank scope gives null, the default scope maps to
 * the name held in the supplied ContnetSourceData, and any other value is used as is. A result
 * longer than 60 characters is replaced by its MD5 digest in lowercase hex. One hash instance is
 * shared by every resolver and used only under the static lock.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    [Serializable]
    public class KqlScopeResolver
    {
        /// <summary>
        /// A lock object that guards creation and use of the shared hash algorithm below.
        /// </summary>
        private static readonly object _sync;

        private static HashAlgorithm _hashAlgorithm;

        private readonly ContnetSourceData _request;

        static KqlScopeResolver()
        {
            _sync = new object();
        }

        public KqlScopeResolver(ContnetSourceData request)
        {
            _request = request;
        }

        /// <summary>
        /// Created lazily on first use; Resolve reads it only inside the lock, so creation and
        /// hashing are serialized.
        /// </summary>
        private static HashAlgorithm Algorithm
        {
            get
            {
                if (_hashAlgorithm == null)
                {
                    _hashAlgorithm = MD5.Create();
                }

                return _hashAlgorithm;
            }
        }

        public string Resolve(ScopeExpression scope)
        {
            string result = null;
            if (!string.IsNullOrWhiteSpace(scope.Value))
            {
                // The default scope is recognised by comparing values with
                // ScopeExpression.Default.Value, not by type.
                result = scope.Value == ScopeExpression.Default.Value ? _request.ContentSourceName : scope.Value;

                // Example: a 75-character name is hashed to 16 bytes, which are written as two hex
                // digits each, giving a 32-character string.
                if (result.Length > 60)
                {
                    var hashBytes = Encoding.UTF8.GetBytes(result.ToCharArray());
                    byte[] bytes;
                    lock (_sync)
                    {
                        bytes = Algorithm.ComputeHash(hashBytes);
                    }

                    var builder = new StringBuilder();
                    foreach (byte t in bytes)
                    {
                        builder.Append(t.ToString("x2"));
                    }

                    result = builder.ToString();
                }
            }

            return result;
        }
    }
}
