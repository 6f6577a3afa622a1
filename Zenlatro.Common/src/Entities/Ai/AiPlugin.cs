/*
 * Holds a fixed registry of AI plugins keyed by id, each with the set of property names it
 * accepts. ValidatePlugin checks a requested plugin id and its properties against that registry,
 * feeding each result into the given ValidationResponse, and each check runs only if the one
 * before it passed.
 */
using Zenlatro.Common.Entities.Rest;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.Ai
{
    public class AiPlugin
    {
        public const string PeopleFinderPluginId = "peoplefinder";
        public const string DocumentSearchPluginId = "documentsearch";
        public const string GraphSearchPluginId = "graph";
        public const string WebSearchPluginId = "websearch";
        public const string EmailPluginId = "email";
        public const string ServiceNowPluginId = "servicenow";
        public const string WeatherPluginId = "weather";
        public const string StocksPluginId = "stocks";
        public const string ZenlatroSearchPluginId = "zenlatrosearch";
        public const string ImagePluginId = "image";

        /// <summary>
        /// Keys use the default case-sensitive string comparison, so "Weather" does not match
        /// "weather". Every entry has an empty property set, so any non-empty properties map fails
        /// validation.
        /// </summary>
        public static readonly Dictionary<string, AiPlugin> Plugins = new Dictionary<string, AiPlugin>
        {
            { PeopleFinderPluginId, new AiPlugin(PeopleFinderPluginId, new HashSet<string>()) },
            { DocumentSearchPluginId, new AiPlugin(DocumentSearchPluginId, new HashSet<string>()) },
            { GraphSearchPluginId, new AiPlugin(GraphSearchPluginId, new HashSet<string>()) },
            { WebSearchPluginId, new AiPlugin(WebSearchPluginId, new HashSet<string>()) },
            { EmailPluginId, new AiPlugin(EmailPluginId, new HashSet<string>()) },
            { ServiceNowPluginId, new AiPlugin(ServiceNowPluginId, new HashSet<string>()) },
            { WeatherPluginId, new AiPlugin(WeatherPluginId, new HashSet<string>()) },
            { StocksPluginId, new AiPlugin(StocksPluginId, new HashSet<string>()) },
            { ZenlatroSearchPluginId, new AiPlugin(ZenlatroSearchPluginId, new HashSet<string>()) },
            { ImagePluginId, new AiPlugin(ImagePluginId, new HashSet<string>())}
        };

        public static bool ValidatePlugin(ValidationResponse vr, string pluginId, Dictionary<string, string> properties)
        {
            // A null response skips all checks and reports the plugin as valid.
            if (vr == null)
            {
                return true;
            }

            var isValid = vr.CheckRequired(nameof(pluginId), pluginId);
            if (isValid)
            {
                isValid = vr.CheckIsTrue(Plugins.TryGetValue(pluginId, out AiPlugin temp), pluginId, "is not a supported plugin");
                // A null or empty properties map needs no further check, so validity rests on the
                // plugin id alone.
                if (isValid && properties != null && properties.Count > 0)
                {
                    // Collects the keys that the plugin does not declare. Example: properties
                    // {"city": "Oslo"} for the weather plugin, whose set is empty, gives {"city"},
                    // which fails and is joined into the message.
                    var unsupportedFields = properties.Keys.Except(temp.PropertyNames);
                    isValid = vr.CheckIsTrue(unsupportedFields == null || !unsupportedFields.Any(), "Unsupported Properties", string.Join(", ", unsupportedFields));
                }
            }

            return isValid;
        }

        /// <summary>
        /// Leaves Id and PropertyNames null.
        /// </summary>
        public AiPlugin() { }

        public AiPlugin(string id, ISet<string> propertyNames)
        {
            Id = id;
            // Keeps the caller's set as passed, so later changes to it change which properties
            // validate.
            PropertyNames = propertyNames;
        }

        public string Id { get; private set; }

        public ISet<string> PropertyNames { get; private set; }
    }
}
