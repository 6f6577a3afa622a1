/*
 * Two name builders for people data. PeopleDataIdentity gives a short id prefix per record kind
 * when everything shares one container, and empty prefixes otherwise. PeopleDataEntity builds a
 * name per kind from a prefix and an optional suffix.
 */
namespace Zenlatro.Common.Entities
{
    public class PeopleDataIdentity
    {
        public PeopleDataIdentity(bool singleContainer)
        {
            // With singleContainer false every prefix is empty, so ids of different kinds are not
            // told apart by prefix.
            this.NestedGroups = singleContainer ? "NG-" : string.Empty;
            this.UserGroups = singleContainer ? "UG-" : string.Empty; ;
            this.Users = singleContainer ? "U-" : string.Empty;
            this.Groups = singleContainer ? "G-" : string.Empty;
            this.Persona = singleContainer ? "UP-" : string.Empty;
            this.Distribution = singleContainer ? "D-" : string.Empty;
            this.Bookmark = singleContainer ? "B-" : string.Empty;
        }

        public string Users { get; }

        public string Groups { get; }

        public string NestedGroups { get; }

        public string UserGroups { get; }

        public string Persona { get; }

        public string Distribution { get; }

        public string Bookmark { get; }
    }

    public class PeopleDataEntity
    {
        public PeopleDataEntity(string prefix, string suffix = "")
        {
            this.NestedGroups = prefix + "nestedgroups" + suffix;
            this.UserGroups = prefix + "usergroups" + suffix;
            this.Users = prefix + "users" + suffix;
            this.Groups = prefix + "groups" + suffix;
            this.Persona = prefix + "persona" + suffix;
            // Distribution, Bookmark and Queue ignore suffix. Prefix "t1" with suffix "-x" gives
            // Users "t1users-x" but Distribution "t1distribution".
            this.Distribution = prefix + "distribution";
            this.Bookmark = prefix + "bookmark";
            this.Queue = prefix + "queue";
        }

        public string Users { get; }

        public string Groups { get; }

        public string UserGroups { get; }

        public string NestedGroups { get; }

        public string Persona { get; }

        public string Distribution { get; }

        public string Bookmark { get; }

        public string Queue { get; }
    }
}
