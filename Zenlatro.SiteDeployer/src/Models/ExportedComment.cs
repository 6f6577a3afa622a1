/*
 * Plain data classes for a single comment record. The record holds an Id, an author, the item it
 * points to, message text tagged with an integer language id, an optional parent Id and a
 * string-to-string map of extra values. Its nested classes hold only properties and have no
 * behaviour.
 */
namespace Zenlatro.SiteDeployer.Models
{
    using System;
    using System.Collections.Generic;

    public class ExportedComment
    {
        public string Id { get; set; }
        public UserId Author { get; set; }
        public ItemReferenceBase Item { get; set; }
        public MultilingualText Message { get; set; }
        public string ParentId { get; set; }
        public Dictionary<string, string> Extend { get; set; }
        /// <summary>
        /// Both timestamps start as the UTC time at construction. Anything that never assigns them
        /// keeps that time rather than DateTime.MinValue.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public DateTime LastModifiedDate { get; set; } = DateTime.UtcNow;

        public class UserId
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string UserPrincipalName { get; set; }
        }

        public class ItemReferenceBase
        {
            public string Id { get; set; }

            public string ParentId { get; set; }

            /// <summary>
            /// Every new item reference starts with ItemType "SharePoint" unless it is assigned.
            /// </summary>
            public string ItemType { get; set; } = "SharePoint";
        }

        public class MultilingualText
        {
            public int LanguageId { get; set; }

            public string Text { get; set; }
        }
    }
}
