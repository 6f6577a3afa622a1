/*
 * Fetches a required value from a name/value collection. It throws UnexpectedResponseException
 * with the key when the value is missing, empty or whitespace.
 */
using System.Collections.Specialized;

namespace Zenlatro.PeopleSync.Core.Rest
{
	public static class NameValueCollectionExtensions
	{
		public static string GetOrThrowUnexpectedResponse(this NameValueCollection collection, string key)
		{
			var value = collection[key];
			if (string.IsNullOrWhiteSpace(value))
			{
				throw new UnexpectedResponseException(key);
			}

			return value;
		}
	}
}
