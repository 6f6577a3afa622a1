/*
 * One page of query rows with continuation token and request charge; Count is 0 when Data is null.
 */
using Azure.Data.Tables;

namespace Zenlatro.Portal.Common.Entities
{
    public class CosmosOutput
    {
        public string ContinuationToken { get; set; }

        public double RequestCharge { get; set; }

        public List<Dictionary<string, object>> Data { get; set; }

        public int Count => Data?.Count ?? 0;
    }
}
