/*
 * Choice field definition: the allowed values, a description, a default and its kind, whether
 * values must be unique, and a fill-in setting. Choices stays null until a caller sets it.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class Choice : BaseField
    {
        [DataMember] public string[] Choices { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public DefaultValueType DefaultValueType { get; set; }
        [DataMember] public string DefaultValue { get; set; }
        [DataMember] public bool Unique { get; set; }
        [DataMember] public bool FillInChoice { get; set; }
    }
}
