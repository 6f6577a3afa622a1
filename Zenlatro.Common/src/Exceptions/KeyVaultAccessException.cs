/*
 * Exception for key vault access failures whose message is cut short just before any "ErrorCode:"
 * marker.
 */
using System;

namespace Zenlatro.Common.Exceptions
{
    public class KeyVaultAccessException : Exception
    {
        //reduces exception msg length in App Insights
        public static string FormattedMessage(string message)
        {
            // "Denied ErrorCode: X" keeps "Denied "; a message without the marker is kept whole; a
            // null message throws here.
            int cut = (message.IndexOf("ErrorCode:") < 0) ? message.Length : message.IndexOf("ErrorCode:");
            return message.Substring(0, cut);
        }

        public KeyVaultAccessException(string message) : base(FormattedMessage(message)) { }

        public KeyVaultAccessException(string message, Exception innerException) : base(FormattedMessage(message), innerException) { }
    }
}
