/*
 * Name and value of one form field, both kept as strings, as listed in notification email data.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class FormFields
    {
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
    }
}
