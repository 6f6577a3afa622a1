namespace Zenlatro.Portal.Common.Entities;

/// <summary>
/// Cloud-hosted container settings of one workload; nothing in this version reads its values.
/// </summary>
public class CloudConfig
{
}
