/*
 * Plain data shapes for a metric series: the metric name and unit, name/value grouping pairs, and
 * a list of timestamped numeric readings.
 */
namespace Zenlatro.Portal.AzureFunctions.Core
{
    public class MetricSeries
    {
        public List<MetricDataPoint> Data { get; set; }
        public List<MetricGroup> Groups { get; set; }
        public string Metric { get; set; }
        public string Unit { get; set; }
    }

    public class MetricGroup
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
    }

    public class MetricDataPoint
    {
        public DateTime DateTime { get; set; }
        public double Value { get; set; }
    }
}
