/*
 * Groups a cached snapshot of users and groups, each with its own update time, with two paged
 * query results that report the current page, a last-page flag and a total count. Their item lists
 * use IPeopleDirectoryQueryable, which PeopleDirectoryUser and PeopleDirectoryGroup both
 * implement, so one list can hold either type.
 */
using Zenlatro.Interchange.Core.Interfaces;
using System;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class PeopleOfflineData
    {
        public List<PeopleDirectoryGroup> Groups { get; set; }
        public List<PeopleDirectoryUser> Users { get; set; }
        public DateTime UsersLastUpdated { get; set; }
        public DateTime GroupsLastUpdated { get; set; }
    }


    public class PeopleDirectoryUserQueryResult
    {
        public int CurrentPage { get; set; }
        public bool IsLastPage { get; set; }
        public int TotalCount { get; set; }
        public List<IPeopleDirectoryQueryable> Users { get; set; }
    }

    public class PeopleDirectoryGroupQueryResult
    {
        public int CurrentPage { get; set; }
        public bool IsLastPage { get; set; }
        public int TotalCount { get; set; }
        public List<IPeopleDirectoryQueryable> Groups { get; set; }
    }
}
