/*
 * Outcomes of a mail task request; explicit values 0 to 7 keep each member's number fixed if the
 * list is reordered.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Workflow
{
    [Serializable]
    [DataContract]
    public enum MailTaskStatus
    {
        UpdateSuccess = 0,
        LoginSuccess = 1,
        LoginRequired = 2,
        InstanceNotExists = 3,
        TaskNotExists = 4,
        InvalidToken = 5,
        Error = 6,
        LogoutSuccess = 7
    }
}
