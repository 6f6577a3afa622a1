using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Ai
{
    /// <summary>
    /// Result returned when fetching AI configuration assets: list or available tools and agents plus any configuration values.
    /// </summary>
    public class AiConfigurationResult
    {
        /// <summary>
        /// Name and value pairs for the tools and agents that can be selected.
        /// </summary>
        public List<NameValue> AiTools { get; set; }
        public List<NameValue> Agents { get; set; }
        public Dictionary<string, string> Configuration { get; set; }
    }
}
