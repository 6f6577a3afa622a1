/*
 * Yes/no field definition that adds a description, a default kept as a string, and how that
 * default is interpreted.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class Boolean : BaseField
    {
        [DataMember] public string Description { get; set; }
        [DataMember] public string Default { get; set; }
        [DataMember] public DefaultValueType DefaultValueType { get; set; }
    }
}
