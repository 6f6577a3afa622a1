/*
 * Carries one fetch of people directory data. It holds users and groups with their counts,
 * completion and error flags with a message, and separate user and group bookmark strings. It also
 * holds a user-to-group map and a group-to-user map, each keyed by string.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class PeopleDirectoryFetchResult
    {
        public List<PeopleDirectoryUser> Users { get; set; }
        public int UserCount { get; set; }
        public bool IsComplete { get; set; }
        public bool IsError { get; set; }
        public string Message { get; set; }
        public string Bookmark { get; set; }
        public int CurrentSyncedUsersCount { get; set; }
        public List<PeopleDirectoryGroup> Groups { get; set; }
        public int GroupsCount { get; set; }
        public string GroupBookmark { get; set; }

        public Dictionary<string, List<string>> UserGroupMap { get; set; }

        public Dictionary<string, List<string>> GroupUserMap { get; set; }
    }
}
