/*
 * Three standard permission levels, numbered from zero in declared order.
 */
namespace Zenlatro.Common.Entities.Security
{
    public enum StandardPermission
    {
        Read,
        Edit,
        Delete
    }
}
