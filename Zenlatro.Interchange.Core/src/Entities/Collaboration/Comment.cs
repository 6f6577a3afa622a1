/*
 * Serializable, data-contract comment on an item in an app, carrying author details, text, a
 * parent id and a reply count. The constructor stamps DateCreated and starts Children empty, so
 * replies can nest as a tree of Comment objects.
 */
using Zenlatro.Interchange.Core.Enums;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Collaboration
{
    [System.Serializable, DataContract]
    public class Comment : Entity<Comment>
    {
        public Comment()
            : base()
        {
            // DateTime.Now is local time, not UTC, so the stored value depends on the time zone of
            // the machine that creates the comment.
            DateCreated = DateTime.Now;
            Children = new List<Comment>();
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string AppId { get; set; }

        [DataMember]
        public string ItemId { get; set; }

        [DataMember]
        public DateTime DateCreated { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string CommentBy { get; set; }

        [DataMember]
        public string SubmitterPicUrl { get; set; }

        [DataMember]
        public string SubmitterName { get; set; }

        [DataMember]
        public Guid ParentId { get; set; }

        [DataMember]
        public int Replies { get; set; }

        [DataMember]
        public List<Comment> Children { get; set; }
    }
}
