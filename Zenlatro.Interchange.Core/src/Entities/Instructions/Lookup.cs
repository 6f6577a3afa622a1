/*
 * Lookup field definition naming the source list and the field to show from it.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class Lookup : BaseField
    {
        public string List { get; set; }
        public string ShowField { get; set; }
    }
}
