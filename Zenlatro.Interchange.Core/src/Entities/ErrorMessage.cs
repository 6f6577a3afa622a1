/*
 * Wraps one error text for serialization. The only constructor takes the message, so an instance
 * can't be created without passing one.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{
    /// <summary>
    /// ErrorMessage class
    /// </summary>
    [DataContract]
    [Serializable]
    public class ErrorMessage
    {

        public ErrorMessage(String message)
        {
            Message = message;
        }

        [DataMember]
        public String Message { get; set; }
    }
}
