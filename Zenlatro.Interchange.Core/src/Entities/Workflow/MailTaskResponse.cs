/*
 * Data-contract response that pairs a MailTaskStatus value with a free-text message.
 */
using Zenlatro.Interchange.Core.Enums;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Workflow
{
    [System.Serializable, DataContract]
    public class MailTaskResponse
    {
        [DataMember]
        public MailTaskStatus KnownStatus { get; set; }
        [DataMember]
        public string Message { get; set; }

    }
}
