/*
 * Queue document actions; PUT is another name for Upsert, value 1.
 */
namespace Zenlatro.Portal.Common.Enums;

public enum DocumentQueueType
{
    None = 0,

    Upsert = 1,

    Delete = 2,

    DeleteAll = 3,

    Reset = 4,

    MarkSoftDelete = 5,

    MarkDeleted = 6,

    PUT = Upsert
}
