/*
 * Single-line text field definition: description, a default and how it is interpreted, whether it
 * is added to the default view, and whether values must be unique.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class SingleText : BaseField
    {
        [DataMember] public string Description { get; set; }
        [DataMember] public DefaultValueType DefaultValueType { get; set; }
        [DataMember] public string DefaultValue { get; set; }
        [DataMember] public bool AddToDefaultView { get; set; }
        [DataMember] public bool Unique { get; set; }
    }
}
