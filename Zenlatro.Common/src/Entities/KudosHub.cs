/*
 * Data shapes for feed items and their parts. Each FeedItemData carries its contact, its
 * container, body text, creation time, shared-link details and like information. Message and
 * MessageLikedBy hold a message's like count and the users who liked it.
 */
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities
{
    public class FeedItemData
    {
        /// <summary>
        /// Contact and Container start as empty objects, so callers can set their fields without
        /// null checks. LikedBy stays null until assigned.
        /// </summary>
        public FeedItemData()
        {
            Contact = new FeedContactData();
            Container = new FeedContainerData();
        }

        public string Id { get; set; }

        public string Url { get; set; }
        
        public FeedContactData Contact { get; set; }
        
        public FeedContainerData Container { get; set; }

        public string Body { get; set; }

        public DateTime Created { get; set; }

        public bool HasSharedLink { get; set; }

        public string SharedLink { get; set; }

        public string ThreadId { get; set; }

        public long LikedByCount { get; set; }

        public List<MessageLikedBy> LikedBy { get; set; }
    }

    public class FeedContainerData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Url { get; set; }
    }

    public class FeedContactData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Image { get; set; }

        public string Url { get; set; }
    }

    public class Message
    {
        public string Id { get; set; }

        public long LikeCount { get; set; }

        public bool LikedByCurrentUser { get; set; }
    }

    public class MessageLikedBy
    {
        public string FullName { get; set; }

        public string Permalink { get; set; }

        public string UserId { get; set; }
    }
}
