/*
 * Batch line operations, numbered from zero; their order fixes the stored values.
 */
namespace Zenlatro.Common.Entities.SpBatching
{
    public enum BatchLineAction
    {
        GetItems,
        InsertItem,
        UpdateItem,
        DeleteItem,
        RecycleItem,
        CheckInDocument,
        GetSiteGroupUsers
    }
}
