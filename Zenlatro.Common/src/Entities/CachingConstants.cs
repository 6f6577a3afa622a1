namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Holder of the caching constants that the caching interfaces import (using static).
    /// </summary>
    public static class CachingConstants
    {
    }
}
