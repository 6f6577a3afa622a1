/*
 * Two task results: Approved is 0 and Rejected is 1.
 */
namespace Zenlatro.Interchange.Core.Enums
{
    public enum WorkflowTaskStatus
    {
        Approved,
        Rejected
    }
}
