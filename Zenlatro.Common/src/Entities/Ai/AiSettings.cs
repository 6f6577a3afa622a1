using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Ai
{
    /// <summary>
    /// AI settings (tools, agents, and configuration) for a customer.
    /// </summary>
    public class AiSettings : IValidatable
    {
        /// <summary>
        /// Every new instance gets a fresh GUID, so Id is set even before validation.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public AiSettings()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="src">Source to copy from (not null)</param>
        public AiSettings(AiSettings src)
        {
            Id = src.Id;
            SelectedAiTools = src.SelectedAiTools;
            Configuration = src.Configuration;
            AiConfiguration = src.AiConfiguration;
        }

        /// <summary>
        /// Validate and populate any fields as needed (pre-save).
        /// </summary>
        /// <returns>Validation response (not null)</returns>
        public ValidationResponse Validate(string prefix = "")
        {
            return new ValidationResponse();
        }

        /// <summary>
        /// Apply copy data to this instance (merge) as needed.
        /// </summary>
        public void Update(AiSettings copy)
        {
            SelectedAiTools = copy.SelectedAiTools;
            Configuration = copy.Configuration;
            AiConfiguration = copy.AiConfiguration;
        }

        public override string ToString()
        {
            return "Id = " + Id + ";";
        }

        [DisplayName("Select Ai Tools")]
        public string SelectedAiTools { get; set; }

        /// <summary>
        /// Comma separated view of SelectedAiTools that is not serialized. Setting null stores an
        /// empty string; "a,b" reads back as two items.
        /// </summary>
        [IgnoreDataMember]
        public List<string> SelectedAiToolsList
        {
            get => string.IsNullOrEmpty(SelectedAiTools) ? new List<string>() : SelectedAiTools.Split(',').ToList();
            set => SelectedAiTools = value != null ? string.Join(",", value) : string.Empty;
        }

        public Dictionary<string, string> Configuration { get; set; }

        [DisplayName("Ai Configuration")]
        /// <summary>
        /// This an filled with agent metadata - a rich JSON object - from the data provisioner, do not manage directly
        /// </summary>
        public dynamic AiConfiguration { get; set; }

        /// <summary>
        /// Returns a dictionary mapping Agent Id -> Agent Name parsed from the AiConfiguration JSON.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetAgentIdNameDictionary()
        {
            var result = new Dictionary<string, string>();

            // Accepts JSON text, a JToken or any object, and reads AgentRouting.Agents from it.
            if (AiConfiguration == null) return result;

            try
            {
                JToken root = null;

                if (AiConfiguration is string s)
                {
                    if (string.IsNullOrWhiteSpace(s)) return result;
                    root = JToken.Parse(s);
                }
                else if (AiConfiguration is JToken jt)
                {
                    root = jt;
                }
                else
                {
                    root = JToken.FromObject(AiConfiguration);
                }

                if (root == null) return result;

                var agents = root.SelectToken("AgentRouting.Agents");
                if (agents == null || agents.Type != JTokenType.Array) return result;

                // Agents with no Id are skipped. A repeated Id keeps the last Name, and a missing
                // Name becomes an empty string.
                foreach (var item in agents.Children())
                {
                    string id = null;
                    string name = null;

                    id = (string)item["Id"];
                    name = (string)item["Name"];

                    if (string.IsNullOrWhiteSpace(id)) continue;

                    result[id] = name ?? string.Empty;
                }
            }
            catch
            {
                // swallow - we don't want this to break the main flow; return whatever we have
            }

            // On a parse error the method returns the entries collected so far, which may be none
            // or only some of them.
            return result;
        }
    }
}
