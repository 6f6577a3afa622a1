/*
 * Groups the four data-source settings an AI agent uses; the graph search and graph retrieval
 * entries share GraphBase, and none is required here.
 */
using Zenlatro.Common.Enums.Ai;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.Ai
{
    public class AiAgentData
    {
        public DocumentSearchBase DocumentSearchProperties { get; set; }
        public GraphBase GraphSearchProperties { get; set; }
        public GraphBase GraphRetrievalProperties { get; set; }
        public ServiceNowBase ServiceNowProperties { get; set; }
    }
}
