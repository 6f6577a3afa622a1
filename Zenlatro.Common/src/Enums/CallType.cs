/*
 * Call kinds numbered from zero; the three cache operations follow CSOM and REST.
 */
namespace Zenlatro.Common.Enums
{
    public enum CallType
    {
        CSOM,
        REST,
        REDIS_GET,
        REDIS_ADD,
        REDIS_DELETE
    }
}
