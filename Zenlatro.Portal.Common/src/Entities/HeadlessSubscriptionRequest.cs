/*
 * Subscription request for a headless site: sets type HSR, turns people sync off, clears the
 * fields mapping source, and adds instance count and idle timeout.
 */
using Zenlatro.Portal.Common.Enums;

namespace Zenlatro.Portal.Common.Entities;
public class HeadlessSubscriptionRequest : SubscriptionRequest
{
    public override string Type { get; set; } = ProvisionRequestType.HSR.ToString();
    public override string ConfigurePeopleSync { get; set; } = "false";
    public override string FieldsMappingSource { get; set; } = string.Empty;
    public int NumberOfInstances { get; set; } = 1;
    public int IdleTimeoutInMinutes { get; set; } = 1440;
}
