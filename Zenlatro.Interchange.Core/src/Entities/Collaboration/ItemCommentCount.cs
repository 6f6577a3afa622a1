/*
 * Serializable, data-contract entity reporting how many comments one item has, identified by the
 * AppId and ItemId strings.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Interfaces.Rest;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Collaboration
{
    [System.Serializable, DataContract]
    public class ItemCommentCount : Entity<ItemCommentCount>
    {
        [DataMember]
        public string AppId { get; set; }

        [DataMember]
        public string ItemId { get; set; }

        [DataMember]
        public int Comments { get; set; }
    }
}
