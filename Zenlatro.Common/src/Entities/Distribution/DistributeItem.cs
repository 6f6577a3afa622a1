/*
 * Extends a distribution queue entry with its processing status, a reason text, the time it last
 * ran and when it was created, all serialized as data members.
 */
using System;
using System.Runtime.Serialization;
using Zenlatro.Common.Enums;

namespace Zenlatro.Common.Entities.Distribution
{
    [Serializable]
    [DataContract]
    public class DistributeItem : DistributeQueueItem
    {
        [DataMember]
        public DistributionStatus Status { get; set; }

        [DataMember]
        public string Reason { get; set; }

        [DataMember]
        public DateTime LastRun { get; set; }

        [DataMember]
        public DateTime CreatedDate { get; set; }
    }
}
