namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Holds a Cosmos DB request charge in request units.
    /// </summary>
    public class AkMetrics
    {
        // Azure request unit charge (based on session consistency level...)
        public double RequestCharge { get; set; }
    }
}
