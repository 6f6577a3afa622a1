/*
 * Data-contract form of a field category, with the same members as FormCategory: category name,
 * image, authorization entries and a list of BaseField definitions.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class InstructionCategory
    {
        [DataMember] public string Category { get; set; }
        [DataMember] public string Image { get; set; }
        [DataMember] public List<string> Authorization { get; set; }
        [DataMember] public List<BaseField> FieldList { get; set; }
    }
}
