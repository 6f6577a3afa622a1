/*
 * Data contract that carries a required payload of any type and a flag marking it as an error.
 */
using System.Runtime.Serialization;

namespace Zenlatro.Portal.Common.Entities.PeopleSync
{
    [DataContract]
    public class CredentialResponse
    {
        [DataMember]
        public required object Data { get; set; }
        [DataMember]
        public bool IsError { get; set; }
    }
}
