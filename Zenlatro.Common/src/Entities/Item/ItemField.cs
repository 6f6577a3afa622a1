using Zenlatro.Common.Entities.Services;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Zenlatro.Common.Entities.Item
{
    /// <summary>
    /// Define a field for an <see cref="ItemDto"/> or for use in data source or field mapping configurations
    /// </summary>
    [Serializable()]
    public class ItemField : Entity<ItemField>, ICloneable
    {
        public ItemField()
        {
        }

        /// <summary>
        /// Passes the defaults flag through to the Entity base, which decides what it sets.
        /// </summary>
        public ItemField(bool defaults)
            : base(defaults)
        {
        }

        /// <summary>
        /// Define a field for an item, map Name and Id to the same value using this constructor in most cases,
        /// since Id is often a hyphenated version of Name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public ItemField(string name, object value)
            : this(name, name, value)
        {
        }

        /// <summary>
        /// Construct an instance with only the essentials.  Use this when its known that Id and Name are different.
        /// For example: field from SharePoint web service with Name of "Last Modified" with Id of "OData_x005f_UIVersionString".
        /// If Id is the same as Name, use the constructor with two arguments instead of this one with three arguments.
        /// This constructor will default IsRequired to false and IsHidden to false, since the most common case is
        /// a field provided by source data (isn't a required field) and to show it.
        /// </summary>
        /// <param name="id">Identifier for field; for SharePoint could typically be all lowercase and without unusual characters</param>
        /// <param name="name">Display version typically provided by source data; may have odd characters and spaces</param>
        /// <param name="value">Value to display</param>
        public ItemField(string name, string id, object value)
            : this(name, id, value, false)
        {
        }

        /// <summary>
        /// Parameter order is name, then id. Both are strings, so swapping them compiles without
        /// error.
        /// </summary>
        public ItemField(string name, string id, object value, bool isRequired)
        {
            Id = id;
            Name = name;
            Value = value;
            IsRequired = isRequired;
            // Set explicitly so every field built here starts out visible.
            IsHidden = false;
        }

        public string Id { get; set; } // human readability is less important than not having to remap it, so use target id

        public string Name { get; set; }

        public Object Value { get; set; }

        public Type Type { get; set; }

        public bool IsRequired { get; set; }

        public bool AllowMulti { get; set; }

        public string SchemaXml { get; set; }

        public object DefaultValue { get; set; }

        public bool AllowFillIn { get; set; }

        public string Validation { get; set; }

        public string Description { get; set; }

        public string Hint { get; set; }

        public bool IsMetaDataField { get; set; }

        /// <summary>
        /// If true, this field is "hidden" and can be used as an intermediate.  For example, in a naked
        /// template, it's visible, but within a rendered SharePoint list detail form it's not shown.
        /// </summary>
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

        /// <summary>
        /// Shallow copy: Value, DefaultValue and Type stay shared with the original.
        /// </summary>
        public object Clone()
        {
            return base.MemberwiseClone();
        }

        public string SerializedValue()
        {
            // TypeNameHandling.All embeds "$type" in the JSON so the receiver can rebuild the
            // exact value type. The Simple format leaves assembly version details out of the type
            // name.
            if (Value is MappingFieldUrlValue)
            {
                // Need to be able to pass these around below to be used for navigation via AsyncCommand,
                // so the whole value is serialized including its type name.
                string json = JsonConvert.SerializeObject(Value, Formatting.None, new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.All,
                    TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple
                });
                return json;
            }
            else if (Value is MappingFieldLookupValue)
            {
                // Only the LookupId is returned; any other lookup data is not serialized.
                MappingFieldLookupValue lookupValue = (MappingFieldLookupValue)Value;
                return lookupValue.LookupId;
            }

            // Never returns null: a null Value yields "".
            return Value?.ToString() ?? "";
        }
    }
}
