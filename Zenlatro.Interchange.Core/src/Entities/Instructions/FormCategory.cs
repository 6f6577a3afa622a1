/*
 * Groups form fields under a named category with an image and authorization entries. FieldList can
 * hold any BaseField subclass.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class FormCategory
    {
        public string Category { get; set; }
        public string Image { get; set; }
        public List<string> Authorization { get; set; }
        public List<BaseField> FieldList { get; set; }
    }
}
