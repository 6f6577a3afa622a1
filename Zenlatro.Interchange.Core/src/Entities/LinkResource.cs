/*
 * Describes a browse link together with the list id and friendly-URL column it applies to.
 * BrowseLink stores its type as the lowercase name of a BrowseLinkType value. CreateBrowseLink
 * turns a string into a BrowseLink, or returns null.
 */
using Zenlatro.Interchange.Core.Enums;
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{
    [Serializable]
    [DataContract]
    public class LinkResource
    {
        public LinkResource() { }
        public LinkResource(BrowseLink link, string listId, string friendlyUrlColumn)
        {
            Link = link;
            ListId = listId;
            FriendlyUrlColumn = friendlyUrlColumn;
        }


        [DataMember]
        public BrowseLink Link { get; set; }

        [DataMember]
        public string ListId { get; set; }
        [DataMember]
        public string FriendlyUrlColumn { get; set; }

    }

    [Serializable]
    [DataContract]
    public class BrowseLink
    {
        public BrowseLink(BrowseLinkType linkType)
        {
            // Stores the enum name lowercased, so LinkType is serialized as text rather than as
            // the enum.
            LinkType = linkType.ToString().ToLower();
        }

        [DataMember]
        public string LinkType { get; private set; }

        public static BrowseLink CreateBrowseLink(string browseLinkType)
        {
            BrowseLinkType enumVal;
            // The input is upper-cased before a case-sensitive TryParse, so only names that match
            // in upper case parse. Any other string returns null.
            return Enum.TryParse(browseLinkType.ToUpper(), out enumVal) ? new BrowseLink(enumVal) : null;
        }
    }
}
