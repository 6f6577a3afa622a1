// Stand-in for SharePoint CSOM / PnP written for this project: fields (columns, kept as their schema XML) and content types, held in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Microsoft.SharePoint.Client.Taxonomy;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Only some of the real FieldType members are declared here; Threading, Guid, Calculated,
    /// Attachments and others are absent. The values that are given match the real enum.
    /// </summary>
    public enum FieldType { Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8, Number = 9, Currency = 10, URL = 11, Computed = 12, MultiChoice = 15, File = 18, User = 20 }
    public enum DateTimeFieldFormatType { DateOnly = 0, DateTime = 1 }

    [Flags]
    public enum AddFieldOptions { DefaultValue = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4, AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16 }

    /// <summary>A column; all it knows is its schema XML, which every property reads and writes.</summary>
    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class Field : ClientObject
    {
        internal XElement Schema = new XElement("Field");
        [JsonProperty("SchemaXml")] string Xml { get => Schema.ToString(SaveOptions.DisableFormatting); set => Schema = XElement.Parse(value); }
        [JsonProperty] internal Site SiteColl;
        internal List<Field> Container;
        internal List ParentList;
        internal override Site SiteRef => SiteColl;

        internal static Field Create(Site site, List<Field> container, XElement schema)
        {
            var type = (string)schema.Attribute("Type") ?? "Text";
            Field f = type.StartsWith("User") || type.StartsWith("Lookup") ? new FieldLookup() : type == "DateTime" ? new FieldDateTime()
                : type.EndsWith("Choice") ? new FieldChoice() : type.StartsWith("TaxonomyFieldType") ? new TaxonomyField() : new Field();
            f.Schema = schema; f.SiteColl = site; f.Container = container;
            return f;
        }

        internal static Field Wrap(Field f, Type as_)
        {
            var w = (Field)Activator.CreateInstance(as_, true);
            w.Schema = f.Schema; w.SiteColl = f.SiteColl; w.Container = f.Container; w.ParentList = f.ParentList;
            return w;
        }

        internal static IEnumerable<Field> Standard(List list)
        {
            foreach (var (name, type) in new[] { ("Title", "Text"), ("ID", "Counter"), ("Created", "DateTime"), ("Modified", "DateTime"), ("Author", "User"), ("Editor", "User"), ("FileLeafRef", "File"), ("ContentType", "Computed") })
            {
                var f = Create(list.SiteColl, list.FieldList, new XElement("Field", new XAttribute("ID", Guid.NewGuid().ToString("B")), new XAttribute("Name", name), new XAttribute("StaticName", name), new XAttribute("FromBaseType", "TRUE"),
                    new XAttribute("DisplayName", name == "FileLeafRef" ? "Name" : name == "Author" ? "Created By" : name == "Editor" ? "Modified By" : name), new XAttribute("Type", type),
                    new XAttribute("ReadOnly", name == "ID" || name == "Created" || name == "Modified" || name == "Author" || name == "Editor" ? "TRUE" : "FALSE")));
                f.ParentList = list;
                yield return f;
            }
        }

        protected string Attr(string name) => (string)Schema.Attribute(name);
        protected void Attr(string name, object value) => Schema.SetAttributeValue(name, value is bool b ? (b ? "TRUE" : "FALSE") : value);
        protected bool Flag(string name) => string.Equals(Attr(name), "TRUE", StringComparison.OrdinalIgnoreCase);

        public Guid Id => Guid.TryParse(Attr("ID"), out var g) ? g : Guid.Empty;
        public string InternalName => Attr("Name") ?? Attr("StaticName");
        public string StaticName { get => Attr("StaticName") ?? InternalName; set => Attr("StaticName", value); }
        public string EntityPropertyName => InternalName;
        public string Title { get => Attr("DisplayName") ?? InternalName; set => Attr("DisplayName", value); }
        public string Description { get => Attr("Description"); set => Attr("Description", value); }
        public string Group { get => Attr("Group"); set => Attr("Group", value); }
        public bool Required { get => Flag("Required"); set => Attr("Required", value); }
        public bool Indexed { get => Flag("Indexed"); set => Attr("Indexed", value); }
        public bool Hidden { get => Flag("Hidden"); set => Attr("Hidden", value); }
        public bool FromBaseType => Flag("FromBaseType");
        public bool EnforceUniqueValues { get => Flag("EnforceUniqueValues"); set => Attr("EnforceUniqueValues", value); }
        public string DefaultValue { get => Schema.Element("Default")?.Value; set => Schema.SetElementValue("Default", value); }
        public string TypeAsString { get => Attr("Type"); set => Attr("Type", value); }
        public bool ReadOnlyField { get => Flag("ReadOnly"); set => Attr("ReadOnly", value); }

        /// <summary>The type's name as SharePoint shows it ("Hyperlink or Picture" for URL, ...).</summary>
        public string TypeDisplayName => TypeAsString switch
        {
            "Text" => "Single line of text", "Note" => "Multiple lines of text", "URL" => "Hyperlink or Picture", "DateTime" => "Date and Time",
            "User" or "UserMulti" => "Person or Group", "LookupMulti" => "Lookup", "Boolean" => "Yes/No", "TaxonomyFieldType" or "TaxonomyFieldTypeMulti" => "Managed Metadata",
            _ => TypeAsString,
        };
        public FieldType FieldTypeKind
        {
            get => Enum.TryParse<FieldType>(TypeAsString == "MultiChoice" ? TypeAsString : TypeAsString?.Replace("Multi", ""), out var t) ? t : FieldType.Invalid;
            set => TypeAsString = value.ToString();
        }
        public string SchemaXml { get => Xml; set { var f = XElement.Parse(value); Schema.ReplaceAttributes(f.Attributes()); Schema.ReplaceNodes(f.Nodes()); } }
        public string SchemaXmlWithResourceTokens => Xml;

        /// <summary>
        /// Does nothing in this stub, because every property setter writes the schema XML at once.
        /// The real Update queues the changes to be saved on the next query.
        /// </summary>
        public void Update() { }
        public void DeleteObject() => Container?.RemoveAll(f => f.Schema == Schema);
        /// <summary>
        /// Stores the string in the item as is, without validating it. The real method validates
        /// the value against the field first.
        /// </summary>
        public void ValidateSetValue(ListItem item, string value) => item[InternalName] = value;

        /// <summary>A value as this field stores it: numbers as double, dates as DateTime, lookups and people as lookup values, ...</summary>
        internal object Coerce(object v, Site site)
        {
            if (v == null || v is string s0 && s0.Length == 0 && TypeAsString != "Text" && TypeAsString != "Note") return v is string ? null : v;
            var inv = CultureInfo.InvariantCulture;
            switch (TypeAsString)
            {
                case "Number": case "Currency": return v is string ns ? double.Parse(ns, NumberStyles.Any, inv) : Convert.ToDouble(v, inv);
                case "Integer": case "Counter": return Convert.ToInt32(v, inv);
                case "DateTime": return v is DateTime ? v : DateTime.Parse(Convert.ToString(v, inv), inv);
                case "Boolean": return v is bool ? v : v is string bs ? bs == "1" || bs.Equals("true", StringComparison.OrdinalIgnoreCase) || bs.Equals("yes", StringComparison.OrdinalIgnoreCase) : Convert.ToInt32(v) != 0;
                case "URL":
                    if (v is string us) { var p = us.Split(new[] { ", " }, 2, StringSplitOptions.None); return new FieldUrlValue { Url = p[0], Description = p.Length > 1 ? p[1] : p[0] }; }
                    return v;
                case "Lookup": return Lookup(v, site, false);
                case "LookupMulti": return Many(v).Select(x => (FieldLookupValue)Lookup(x, site, false)).ToArray();
                case "User": return Lookup(v, site, true);
                case "UserMulti": return Many(v).Select(x => (FieldUserValue)Lookup(x, site, true)).ToArray();
                case "MultiChoice": return v is string ms ? ms.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries) : v;
                case "TaxonomyFieldType": return v is string ts ? TaxonomyFieldValue.Parse(ts) : v;
                case "TaxonomyFieldTypeMulti": return v is string tm ? new TaxonomyFieldValueCollection(null, tm, this) : v;
                case "Text": case "Note": case "Choice": return v is string ? v : Convert.ToString(v, inv);
                default: return v;
            }
        }

        static IEnumerable<object> Many(object v) => v is string s ? s.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries).Where((x, i) => i % 2 == 0 || !int.TryParse(x, out _)).Cast<object>()
            : v is System.Collections.IEnumerable e ? e.Cast<object>() : new[] { v };

        object Lookup(object v, Site site, bool user)
        {
            if (user)
            {
                User u = v is FieldUserValue fu ? (fu.LookupId > 0 ? site.Users.FirstOrDefault(x => x.Id == fu.LookupId) : site.FindUser(fu.Email ?? fu.LookupValue))
                    : v is User uu ? uu : v is int id ? site.Users.FirstOrDefault(x => x.Id == id)
                    : v is string us ? (int.TryParse(us.Split(';')[0], out var uid) ? site.Users.FirstOrDefault(x => x.Id == uid) : site.EnsureUser(us)) : null;
                return u == null ? v : new FieldUserValue(u);
            }
            if (v is FieldLookupValue l) v = l.LookupId;
            var text = Convert.ToString(v, CultureInfo.InvariantCulture);
            var parts = text.Split(new[] { ";#" }, StringSplitOptions.None);
            if (!int.TryParse(parts[0], out var lid)) return v;
            var target = Guid.TryParse(Attr("List"), out var listId) ? site.AllWebs().SelectMany(w => w.ListList).FirstOrDefault(x => x.Id == listId) : null;
            var item = target?.Items.FirstOrDefault(i => i.Id == lid);
            return new FieldLookupValue { LookupId = lid, LookupValue = item != null ? ListItem.Text(item[Attr("ShowField") ?? "Title"]) : parts.Length > 1 ? parts[1] : null };
        }
    }

    public class FieldChoice : Field
    {
        public string[] Choices
        {
            get => Schema.Element("CHOICES")?.Elements("CHOICE").Select(c => c.Value).ToArray() ?? new string[0];
            set { Schema.Element("CHOICES")?.Remove(); Schema.Add(new XElement("CHOICES", value.Select(c => new XElement("CHOICE", c)))); }
        }
    }

    public class FieldDateTime : Field
    {
        public DateTimeFieldFormatType DisplayFormat
        {
            get => Attr("Format") == "DateOnly" ? DateTimeFieldFormatType.DateOnly : DateTimeFieldFormatType.DateTime;
            set => Attr("Format", value.ToString());
        }
    }

    public class FieldLookup : Field
    {
        public string LookupList { get => Attr("List"); set => Attr("List", value); }
        public string LookupField { get => Attr("ShowField") ?? "Title"; set => Attr("ShowField", value); }
        public bool AllowMultipleValues
        {
            get => Flag("Mult") || (TypeAsString ?? "").EndsWith("Multi");
            set { Attr("Mult", value); if (value && !TypeAsString.EndsWith("Multi")) TypeAsString += "Multi"; if (!value) TypeAsString = TypeAsString.Replace("Multi", ""); }
        }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        readonly Web web; readonly List list; readonly List<Field> fields;

        internal FieldCollection(Site site, Web web, List list, List<Field> fields)
            : base(site, () => fields ?? web.AllFields().ToList()) { this.web = web; this.list = list; this.fields = fields; }

        public Field GetById(Guid id) => this.FirstOrDefault(f => f.Id == id) ?? Site.Missing($"Invalid field name. {{{id}}}", new Field { SiteColl = SiteColl });
        public Field GetByTitle(string title) => this.FirstOrDefault(f => string.Equals(f.Title, title, StringComparison.OrdinalIgnoreCase)) ?? Site.Missing($"Column '{title}' does not exist. It may have been deleted by another user.", new Field { SiteColl = SiteColl });
        public Field GetByInternalNameOrTitle(string strName) =>
            this.FirstOrDefault(f => string.Equals(f.InternalName, strName, StringComparison.OrdinalIgnoreCase)) ?? this.FirstOrDefault(f => string.Equals(f.Title, strName, StringComparison.OrdinalIgnoreCase))
            ?? Site.Missing($"Column '{strName}' does not exist. It may have been deleted by another user.", new Field { SiteColl = SiteColl });

        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            var schema = XElement.Parse(schemaXml);
            if (schema.Attribute("ID") == null) schema.SetAttributeValue("ID", Guid.NewGuid().ToString("B"));
            if (schema.Attribute("Name") == null) schema.SetAttributeValue("Name", ((string)schema.Attribute("DisplayName") ?? "Field").Replace(" ", "_x0020_"));
            var name = (string)schema.Attribute("Name");
            var existing = fields.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase) || f.Id == Guid.Parse((string)schema.Attribute("ID")));
            if (existing != null)
            {
                ClientRuntimeContext.Fail($"A duplicate field name \"{name}\" was found.", "Microsoft.SharePoint.SPException", -2130575340);
                return existing;
            }
            var field = Field.Create(SiteColl, fields, schema);
            field.ParentList = list;
            fields.Add(field);
            if (list != null)
            {
                if (addToDefaultView || options.HasFlag(AddFieldOptions.AddFieldToDefaultView)) list.DefaultViewFields.Add(name);
                var cts = options.HasFlag(AddFieldOptions.AddToAllContentTypes) ? list.ContentTypeList : options.HasFlag(AddFieldOptions.AddToNoContentType) ? new List<ContentType>() : list.ContentTypeList.Take(1).ToList();
                foreach (var ct in cts) ct.FieldIds.Add(field.Id);
            }
            return field;
        }

        /// <summary>Adds a site column to a list.</summary>
        public Field Add(Field field)
        {
            var copy = fields.FirstOrDefault(f => f.Id == field.Id);
            if (copy != null) return copy;
            copy = Field.Create(SiteColl, fields, new XElement(field.Schema));
            copy.ParentList = list;
            fields.Add(copy);
            list?.ContentTypeList.Take(1).ToList().ForEach(ct => ct.FieldIds.Add(copy.Id));
            return copy;
        }
    }

    // ---- content types ----

    public class ContentTypeId
    {
        public ContentTypeId() { }
        internal ContentTypeId(string id) { StringValue = id; }
        public string StringValue { get; set; }
        public override string ToString() => StringValue;
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class ContentType : ClientObject
    {
        [JsonProperty] internal Site SiteColl;
        [JsonProperty] internal Web Web;
        [JsonProperty] internal List List;
        [JsonProperty] public string StringId { get; internal set; }
        [JsonProperty] public string Name { get; set; }
        [JsonProperty] public string Description { get; set; }
        [JsonProperty] public string Group { get; set; }
        [JsonProperty] public string DisplayFormTemplateName { get; set; } = "ListForm";
        [JsonProperty] internal List<Guid> FieldIds = new List<Guid>();
        internal override Site SiteRef => SiteColl;

        internal static IEnumerable<ContentType> BuiltIn() => new[]
        {
            new ContentType { StringId = "0x01", Name = "Item", Group = "List Content Types" },
            new ContentType { StringId = "0x0101", Name = "Document", Group = "Document Content Types" },
            new ContentType { StringId = "0x0120", Name = "Folder", Group = "Folder Content Types" },
            new ContentType { StringId = "0x01010007FF3E057FA8AB4AA42FCB67B453FFC100E214EEE741181F4E9F7ACC43278EE811", Name = "Page Layout", Group = "Publishing Content Types" }
        };

        public ContentTypeId Id => new ContentTypeId(StringId);
        IEnumerable<Field> Pool => List != null ? List.FieldList : Web.AllFields();
        public FieldCollection Fields => new FieldCollection(SiteColl, Web, List, null) { Source = () => FieldIds.Select(id => Pool.FirstOrDefault(f => f.Id == id)).Where(f => f != null).ToList() };
        public FieldLinkCollection FieldLinks => new FieldLinkCollection(this);
        public ContentType Parent => (List != null ? List.Web.AllContentTypes() : Web.AllContentTypes()).Where(c => StringId.StartsWith(c.StringId) && c.StringId != StringId).OrderByDescending(c => c.StringId.Length).FirstOrDefault();

        public void Update(bool updateChildren)
        {
            // Adds only missing field ids, and only to list content types whose id starts with
            // this one. Name, description and group changes, and child site content types, are
            // left as they are. With updateChildren, the real update pushes the change to all
            // derived content types.
            if (!updateChildren || List != null) return;
            foreach (var child in SiteColl.AllWebs().SelectMany(w => w.ListList).SelectMany(l => l.ContentTypeList).Where(c => c.StringId.StartsWith(StringId)))
                foreach (var id in FieldIds.Where(id => !child.FieldIds.Contains(id)))
                    child.FieldIds.Add(new FieldCollection(SiteColl, child.List.Web, child.List, child.List.FieldList).Add(Web.AllFields().First(f => f.Id == id)).Id);
        }

        public void DeleteObject()
        {
            if (List != null) List.ContentTypeList.Remove(this); else Web.ContentTypeList.Remove(this);
        }
    }

    public class ContentTypeCreationInformation
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public ContentType ParentContentType { get; set; }
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        readonly Web web; readonly List list;
        internal ContentTypeCollection(Web web, List list) : base(web.SiteColl, () => list != null ? list.ContentTypeList : web.AllContentTypes().ToList()) { this.web = web; this.list = list; }

        public ContentType GetById(string contentTypeId) => this.FirstOrDefault(c => c.StringId.Equals(contentTypeId, StringComparison.OrdinalIgnoreCase)) ?? Site.Missing("Content type not found.", new ContentType { SiteColl = web.SiteColl, Web = web, List = list, StringId = contentTypeId });

        public ContentType Add(ContentTypeCreationInformation parameters)
        {
            var id = parameters.Id ?? (parameters.ParentContentType?.StringId ?? "0x01") + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            if (this.Any(c => c.StringId.Equals(id, StringComparison.OrdinalIgnoreCase) || c.Name == parameters.Name))
            {
                ClientRuntimeContext.Fail("A duplicate content type name \"" + parameters.Name + "\" was found.", "Microsoft.SharePoint.SPException", -2146232832);
                return this.First(c => c.StringId.Equals(id, StringComparison.OrdinalIgnoreCase) || c.Name == parameters.Name);
            }
            var parent = web.AllContentTypes().Where(c => id.StartsWith(c.StringId)).OrderByDescending(c => c.StringId.Length).FirstOrDefault();
            var ct = new ContentType { SiteColl = web.SiteColl, Web = web, List = list, StringId = id, Name = parameters.Name, Description = parameters.Description, Group = parameters.Group };
            if (parent != null) ct.FieldIds.AddRange(parent.FieldIds);
            if (list != null) list.ContentTypeList.Add(ct); else web.ContentTypeList.Add(ct);
            return ct;
        }

        /// <summary>Adds a site content type to a list as a child of it, bringing its fields into the list.</summary>
        public ContentType AddExistingContentType(ContentType contentType)
        {
            var have = list.ContentTypeList.FirstOrDefault(c => c.Name == contentType.Name);
            if (have != null) return have;
            var ct = new ContentType { SiteColl = web.SiteColl, Web = web, List = list, StringId = contentType.StringId + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant(), Name = contentType.Name, Description = contentType.Description, Group = contentType.Group };
            var lists = new FieldCollection(web.SiteColl, web, list, list.FieldList);
            foreach (var f in contentType.Fields) ct.FieldIds.Add(lists.Add(f).Id);
            list.ContentTypeList.Add(ct);
            return ct;
        }
    }

    public class FieldLink : ClientObject
    {
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
    }

    public class FieldLinkCreationInformation
    {
        public Field Field { get; set; }
    }

    public class FieldLinkCollection : ClientObjectCollection<FieldLink>
    {
        readonly ContentType ct;
        internal FieldLinkCollection(ContentType ct) : base(ct.SiteColl, () => ct.Fields.Select(f => new FieldLink { Id = f.Id, Name = f.InternalName })) { this.ct = ct; }
        public FieldLink Add(FieldLinkCreationInformation parameters)
        {
            if (!ct.FieldIds.Contains(parameters.Field.Id)) ct.FieldIds.Add(parameters.Field.Id);
            return new FieldLink { Id = parameters.Field.Id, Name = parameters.Field.InternalName };
        }
    }
}
