using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Ai
{
    /// <summary>
    /// Links a bucket to one agent. AgentId must be present and unique within the bucket.
    /// </summary>
    public class KnowledgeSource : IValidatable
    {
        public KnowledgeSource() { }
        /// <summary>
        /// Shallow copy: Instructions and AgentProperties are shared with src.
        /// </summary>
        public KnowledgeSource(KnowledgeSource src)
        {
            Instructions = src.Instructions;
            AgentId = src.AgentId;
            AgentProperties = src.AgentProperties;
        }

        public string AgentId { get; set; }

        public AiAgentData AgentProperties { get; set; }

        /// <summary>
        /// The key here is the agent id (such as ak-zenlatro) and the value is where you want that agent to
        /// be instruction (ask question first [default], search [pass all to AI search]].
        /// 
        /// If null, these will be ignored
        /// When businessId is in MetaData, it will be added to search as long as it not explicitly set
        /// </summary>
        public Dictionary<string, string> Instructions { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse resp = new ValidationResponse();

            resp.CheckRequired($"{prefix}AgentId", AgentId);

            return resp;
        }
        public override string ToString()
        {
            return "Knowledge Source using Agent " + AgentId;
        }
    }
}
