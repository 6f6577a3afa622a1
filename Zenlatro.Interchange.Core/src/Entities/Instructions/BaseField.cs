/*
 * Serializable data-contract base for form field definitions. It holds the name, field type,
 * format, required and hidden flags, and length, range and percentage limits kept as strings; the
 * field subclasses add type-specific settings.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using Zenlatro.Interchange.Core.Enums;
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class BaseField
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public ZenlatroFieldType Type { get; set; }
        [DataMember] public string Format { get; set; }
        [DataMember] public bool Required { get; set; }
        [DataMember] public bool IsHidden { get; set; }        
        [DataMember] public string MaxLength { get; set; }
        [DataMember] public string Minimum { get; set; }
        [DataMember] public string Maximum { get; set; }
        [DataMember] public string Percentage { get; set; }
    }
}
