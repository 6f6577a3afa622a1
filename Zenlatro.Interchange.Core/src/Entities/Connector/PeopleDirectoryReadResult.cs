/*
 * Holds users, groups and the user-to-group and group-to-user maps as one result, without the
 * counts, bookmarks or status flags of PeopleDirectoryFetchResult.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class PeopleDirectoryReadResult
    {
        public List<PeopleDirectoryUser> Users { get; set; }
        public List<PeopleDirectoryGroup> Groups { get; set; }

        public Dictionary<string, List<string>> UserGroupMap { get; set; }

        public Dictionary<string, List<string>> GroupUserMap { get; set; }
    }
}
