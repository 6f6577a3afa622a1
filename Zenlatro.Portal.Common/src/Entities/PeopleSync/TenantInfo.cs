/*
 * A tenant id and its URL, both required; the type is marked serializable.
 */
namespace Zenlatro.Portal.Common.Entities.PeopleSync;

[System.Serializable]
public class TenantInfo
{
    public required string TenantId { get; set; }
    public required string ZenlatroUrl { get; set; }
}
