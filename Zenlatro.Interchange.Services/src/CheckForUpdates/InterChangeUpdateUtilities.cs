/*
 * Holds extension helpers for the upgrade code; the one here uses reflection to check whether an
 * object has a public property.
 */
using static Zenlatro.Logging.TraceEvents;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Publishing.Fields;
using Nustache.Core;

namespace Zenlatro.Interchange.Services.CheckForUpdates
{
    public static class InterChangeUpdateUtilities
    {

        /// <summary>
        /// Checks the runtime type, not T, for a public property with the exact case-sensitive
        /// name; a null item throws.
        /// </summary>
        public static bool ConstainsProperty<T>(this T item, string propertyName)
        {
            return item.GetType().GetProperty(propertyName) != null;
        }


    }

}
