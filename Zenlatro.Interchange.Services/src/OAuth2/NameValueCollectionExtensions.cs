/*
 * Reads a required value from a NameValueCollection, throwing UnexpectedResponseException with the
 * key when the value is missing, empty or whitespace.
 */
using System.Collections.Specialized;

namespace Zenlatro.Interchange.Services.OAuth2
{
    public static class NameValueCollectionExtensions
    {
        public static string GetOrThrowUnexpectedResponse(this NameValueCollection collection, string key)
        {
            var item = collection[key];
            if (string.IsNullOrWhiteSpace(item))
                throw new UnexpectedResponseException(key);

            return item;
        }
    }
}
