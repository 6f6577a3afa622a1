/*
 * Wraps a single query URL string for an Application Insights events query request.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.AppInsights
{
    //see https://docs.microsoft.com/en-us/rest/api/application-insights/events/query

    public class AIQueryRequest
    {
        public string QueryUrl { get; set; }
    }    
}
