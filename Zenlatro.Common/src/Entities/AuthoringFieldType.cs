/*
 * Describes authoring field types and the views that render them, and validates them as a tree.
 * The collection validates each field type with an empty prefix. Each field type validates each of
 * its views, prefixing errors with the view's title. Each view checks its own required strings.
 * Results are merged upward through AddValidationResult into one ValidationResponse per call.
 */
using System.Collections.Generic;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities
{
    public class AuthoringFieldType : IValidatable
    {
        /// <summary>
        /// Starts Views as an empty list so Validate can iterate it when the JSON omits Views.
        /// </summary>
        [JsonConstructor]
        public AuthoringFieldType()
        {
            Views = new List<AuthoringFieldTypeView>();
        }

        /// <summary>
        /// Chains to this() so Views is initialised, then stores the enum's numeric value;
        /// FieldType stays null.
        /// </summary>
        public AuthoringFieldType(MappingFieldType mappingfieldType) : this()
        {
            FieldTypeId = (int)mappingfieldType;
        }

        /// <summary>
        /// Builds a new list holding the same view objects, so adding or removing views on the copy
        /// leaves the source list alone, but edits to a shared view show in both.
        /// </summary>
        public AuthoringFieldType(AuthoringFieldType instance)
        {
            FieldTypeId = instance.FieldTypeId;
            FieldType = instance.FieldType;
            Views = new List<AuthoringFieldTypeView>(instance.Views);
        }

        public int FieldTypeId { get; set; }

        public string FieldType { get; set; }

        public List<AuthoringFieldTypeView> Views { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();

            foreach (var item in Views)
                vr.AddValidationResult(item.Validate(item.Title + " is not valid. "));

            return vr;
        }
    }

    public class AuthoringFieldTypeView : IValidatable
    {
        public string InternalName { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string ComponentJSPath { get; set; }

        public string ComponentClass { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();

            // Description and IsDefault are not checked; the other four strings are required.
            vr.CheckRequired(prefix + nameof(InternalName), InternalName);
            vr.CheckRequired(prefix + nameof(Title), Title);
            vr.CheckRequired(prefix + nameof(ComponentJSPath), ComponentJSPath);
            vr.CheckRequired(prefix + nameof(ComponentClass), ComponentClass);

            return vr;
        }

        public bool IsDefault { get; set; } = false;

    }

    public class AuthoringFieldTypeCollection : IValidatable
    {
        public AuthoringFieldTypeCollection()
        {
            FieldTypeViews = new List<AuthoringFieldType>();
        }

        public AuthoringFieldTypeCollection(List<AuthoringFieldType> authoringFieldTypes) : this()
        {
            // Adds the given field types in order; the list itself is not copied.
            foreach (var fieldType in authoringFieldTypes)
                FieldTypeViews.Add(fieldType);
        }

        public List<AuthoringFieldType> FieldTypeViews { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();

            foreach (var item in FieldTypeViews)
                vr.AddValidationResult(item.Validate(""));

            return vr;
        }
    }
}
