/*
 * Holds plain data-contract records for a site collection, a group, and a user or group entry,
 * each marked for both binary and data-contract serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Services.Authoring
{
    [Serializable]
    [DataContract]
    public class SiteCollection
    {
        [DataMember]
        public string SiteId { get; set; }

        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string SiteDeploymentMode { get; set; }
    }

    [DataContract]
    [Serializable]
    public class SpGroup
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string LoginName { get; set; }
    }

    [DataContract]
    [Serializable]
    public class UserOrGroup
    {
        /// <summary>
        /// Unlike SpGroup, whose Id is a string, this Id is numeric, so values do not move between
        /// the two types without conversion.
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string LoginName { get; set; }

        [DataMember]
        public string Email { get; set; }
    }
}
