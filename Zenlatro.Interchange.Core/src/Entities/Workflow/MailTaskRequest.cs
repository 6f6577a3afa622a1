/*
 * Serializable, data-contract request for a mail task. It carries a token or a service user name
 * and password, a workflow instance id, a comment and a status string.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Workflow
{
    [Serializable, DataContract]
    public class MailTaskRequest
    {
        [DataMember]
        public String Token { get; set; }
        [DataMember]
        public String ServiceUserName { get; set; }
        [DataMember]
        public String Password { get; set; }
        [DataMember]
        public string WfInstanceId { get; set; }
        [DataMember]
        public string Comment { get; set; }
        [DataMember]
        public string Status { get; set; }
    }
}
