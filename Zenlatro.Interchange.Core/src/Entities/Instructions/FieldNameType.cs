namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    /// <summary>
    /// Pairs a field name with its ZenlatroFieldType value.
    /// </summary>
    [Serializable]
    public class FieldNameType
    {
        public string Name { get; set; }
        public ZenlatroFieldType FieldType { get; set; }
    }
}
