/*
 * Marks a type as carrying a settable tenant ID, as User does.
 */
namespace Zenlatro.Common.Interfaces.ActivityStreams
{
    public interface IAzureResource
    {
        string TenantId { get; set; }
    }
}
