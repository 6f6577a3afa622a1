/*
 * A single field of an item: its id, name, value, .NET type, schema settings and limits, with
 * flags for file, image and ignored values. SerializedValue turns Value into text, choosing the
 * form by the value's runtime type. Clone makes a shallow copy. CleanLocal disposes the streams
 * that file fields hold in Value.
 */
namespace Zenlatro.Interchange.Core.Entities.Item
{
    using Zenlatro.Interchange.Core.Enums;
    using Newtonsoft.Json;
    using System;

    [Serializable]
    public class ItemField : Entity<ItemField>, ICloneable
    {
        public ItemField()
        { }

        public ItemField(bool defaults) : base(defaults)
        {
        }

        /// <summary>
        /// Uses the name as the id as well.
        /// </summary>
        public ItemField(string name, object value)
            : this(name, name, value)
        { }

        /// <summary>
        /// Defaults to not required.
        /// </summary>
        public ItemField(string name, string id, object value)
            : this(name, id, value, false)
        { }

        /// <summary>
        /// Fields built through this chain of constructors start visible.
        /// </summary>
        public ItemField(string name, string id, object value, bool isRequired)
        {
            Id = id;
            Name = name;
            Value = value;
            IsRequired = isRequired;
            IsHidden = false;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public System.Object Value { get; set; }
        public System.Type Type { get; set; }
        public bool IsRequired { get; set; }
        public bool AllowMulti { get; set; }
        public string SchemaXml { get; set; }
        public object DefaultValue { get; set; }
        public bool AllowFillIn { get; set; }
        public string Validation { get; set; }
        public string Description { get; set; }
        public string Hint { get; set; }
        public bool IsMetaDataField { get; set; }
        public bool IsHidden { get; set; }
        public bool IsAutoTranslate { get; set; }
        public string RichTextMode { get; set; }
        public string MaxLength { get; set; }
        public string Minimum { get; set; }
        public string Maximum { get; set; }
        public string Percentage { get; set; }
        public string Decimals { get; set; }
        public string LCID { get; set; }
        public int DisplayOrder { get; set; }
        /// <summary>The SharePoint type name of the field (for example "URL" or "Image").</summary>
        public string FieldType { get; set; }
        /// <summary>Value holds the file's content stream.</summary>
        public bool IsFile { get; set; }
        /// <summary>Value holds an image (MappingFieldUrlValue) with its size.</summary>
        public bool IsComplexImage { get; set; }
        /// <summary>The image that a document library item's own file shows.</summary>
        public bool? IsPrimaryImage { get; set; }
        /// <summary>Not written to the item.</summary>
        public bool Ignore { get; set; }

        /// <summary>
        /// Releases what the fields hold locally once they are saved: the content streams of file
        /// fields.
        /// </summary>
        public void CleanLocal(System.Collections.Generic.List<ItemField> fields)
        {
            // Works on the list passed in, not on this field, so any instance can be used to call
            // it; a null list throws NullReferenceException. Only values of fields flagged IsFile
            // that implement IDisposable are disposed. Value is left pointing at the disposed
            // object.
            foreach (var field in fields)
            {
                if (field.IsFile && field.Value is System.IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
        }
        /// <summary>
        /// Shallow copy: value-type members are copied, but Value, Type and DefaultValue still
        /// refer to the same objects. A stream in Value is therefore shared, and disposing it
        /// through one copy affects the other.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Text for Value. Lookup values give only their LookupId and URL values become JSON.
        /// Anything else uses ToString, with null giving an empty string; for example an int 7
        /// gives "7", and a lookup whose LookupId is "12" gives "12".
        /// </summary>
        public string SerializedValue()
        {
            if (!(Value is MappingFieldUrlValue) && !(Value is MappingFieldLookupValue))
            {
                return Value != null ? Value.ToString() : "";
            }
            if (Value is MappingFieldLookupValue)
            {
                var lookupValues = ((MappingFieldLookupValue)Value);
                return lookupValues.LookupId;
            }
            // Only MappingFieldUrlValue reaches this point. TypeNameHandling.All writes a $type
            // entry with the type name and its short assembly name on each object, so the JSON can
            // be read back into the same types with matching settings.
            return JsonConvert.SerializeObject(Value, Formatting.None, new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.All,
                TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple
            });
        }
    }
}
