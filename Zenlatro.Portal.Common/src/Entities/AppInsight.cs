/*
 * Holds an Application Insights resource's name, app id and instrumentation key.
 */
using Azure.Data.Tables;

namespace Zenlatro.Portal.Common.Entities
{
    public class AppInsight
    {
        public string Name { get; set; }
        public string AppId { get; set; }
        public string InstrumentationKey { get; set; }
    }
}
