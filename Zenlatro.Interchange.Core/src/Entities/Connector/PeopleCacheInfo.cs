/*
 * Records people cache state: the last cache time kept as a string, a user count, and user and
 * group bookmarks.
 */
namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class PeopleCacheInfo
    {
        public string LastCacheTime { get; set; }
        public int CachedUsersCount { get; set; }
        public string Bookmark { get; set; }

        public string GroupBookMark { get; set; }
    }
}
