/*
 * Application exception for cryptography failures, carrying only a message.
 */
namespace Zenlatro.Common.Exceptions
{
    using System;

    public class CryptoException : ApplicationException
    {
        public CryptoException(string msg) : base(msg)
        {
        }
    }
}
