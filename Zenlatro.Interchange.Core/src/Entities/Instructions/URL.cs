/*
 * URL field definition that only adds a description.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class URL : BaseField
    {
        public string Description { get; set; }
    }
}
