/*
 * Defines AppConfiguration, the App subtype that holds a content app's fields, metadata, refiners,
 * previews, links, friendly URLs, curation, multilingual names and workflow link, along with the
 * small data-contract types it is built from. Its constructor creates each collection and nested
 * settings object, so a new instance can be filled in place. Several helper types take their
 * values only through constructors, FieldMapping chains its shorter constructor into the full one,
 * and BrowseLink turns a string into a BrowseLinkType.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using Zenlatro.Common.Entities.Security;
using Zenlatro.Common.Enums;

namespace Zenlatro.Common.Entities.Services
{
    [Serializable, DataContract]
    public class AppConfiguration : App
    {
        /// <summary>
        /// Creates each collection and nested settings object up front, including the inherited
        /// Authorization list, so callers can add entries without null checks. SortField,
        /// ActiveField and Title stay null, while Template, AppUsage, DefaultImagePath and
        /// ContentAppImage start as empty strings.
        /// </summary>
        public AppConfiguration()
        {
            ExcludeFromExplorerSearchResults = false;
            Authorization = new List<Authorization>();
            Locations = new List<string>();
            Fields = new List<FieldMapping>();
            Metadata = new List<Metadata>();
            Refiners = new List<Refiner>();
            Previews = new List<Preview>();
            FieldMappings = new Dictionary<string, string>();
            Settings = new NameValueCollection();
            Group = new List<string>();
            Links = new List<LinkResource>();
            FriendlyUrls = new List<FriendlyUrls>();
            CustomSettings = new List<CustomSettingsField>();
            Template = string.Empty;
            Curated = new List<Curated>();
            TagSuggestionsFields = new List<FieldMapping>();
            AppUsage = string.Empty;
            DefaultImagePath = string.Empty;
            // ContentAppSettings supplies its own defaults: title uniqueness checks and
            // auto-translate are on, and the other switches are off.
            AppSettings = new ContentAppSettings();
            MultilingualNames = new Dictionary<string, string>();
            MultilingualDescription = new Dictionary<string, string>();
            ContentAppImage = string.Empty;
            AssociatedListWorkflow = new ListWorkflowMetadata();
        }

        [DataMember]
        public string AppUsage { get; set; }
        [DataMember]
        public List<Preview> Previews { get; set; }
        [DataMember]
        public List<LinkResource> Links { get; set; }
        /// <summary>
        /// Declared on AppConfiguration itself; it is separate from the property of the same name
        /// on ApplicationConfiguration.
        /// </summary>
        [DataMember]
        public string DefaultImagePath { get; set; }
        [DataMember]
        public string SortField { get; set; }
        [DataMember]
        public string ActiveField { get; set; }
        [DataMember]
        public List<FieldMapping> Fields { get; set; }
        [DataMember]
        public bool ImageFieldValidation { get; set; }
        [DataMember]
        public bool ThumbnailUrl { get; set; }
        [DataMember]
        public ContentAppSettings AppSettings { get; set; }
        [DataMember]
        public List<CustomSettingsField> CustomSettings { get; set; }
        [DataMember]
        public List<FieldMapping> TagSuggestionsFields { get; set; }
        [DataMember]
        public List<Curated> Curated { get; set; }
        [DataMember]
        public List<string> Locations { get; set; }
        [DataMember]
        public List<Metadata> Metadata { get; set; }
        [DataMember]
        public List<Refiner> Refiners { get; set; }
        [DataMember]
        public Dictionary<string, string> FieldMappings { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public List<FriendlyUrls> FriendlyUrls { get; set; }
        [DataMember]
        public List<string> Group { get; set; }
        [DataMember]
        public string Template { get; set; }
        /// <summary>
        /// Because this is a NameValueCollection, one key can hold several values, and a collection
        /// made with the parameterless constructor compares keys without regard to case.
        /// </summary>
        [DataMember]
        public NameValueCollection Settings { get; set; } 
        [DataMember]
        public Dictionary<string, string> MultilingualNames { get; set; }
        [DataMember]
        public Dictionary<string, string> MultilingualDescription { get; set; }
        [DataMember]
        public string ContentAppImage { get; set; }
        [DataMember]
        public ListWorkflowMetadata AssociatedListWorkflow { get; set; }
    }

    [Serializable, DataContract]
    public class ContentAppSettings
    {
        [DataMember]
        public bool EnableAutoTranslate { get; set; }
        [DataMember]
        public bool EnableCreatedByFilter { get; set; }
        [DataMember]
        public bool CheckTitleUniqueness { get; set; }
        [DataMember]
        public bool EnablePersonas { get; set; }
        [DataMember]
        public bool EnableSocialReactions { get; set; }
        [DataMember]
        public bool EnableComments { get; set; }
        [DataMember]
        public bool HideAddNewItem { get; set; }
        [DataMember]
        public bool HideDeleteItem { get; set; }
        [DataMember]
        public bool EnablePermissionSettings { get; set; }
        [DataMember]
        public bool EnableContentDistributionSetting { get; set; }
        [DataMember]
        public bool LinkRequiredForQuickLinks { get; set; }
        [DataMember]
        public bool DeleteConfirmationForQuickLinks { get; set; }
        [DataMember]
        public bool IsPersonaSettingsRequired { get; set; }

        [DataMember]
        public bool EnableAI { get; set; }

        [DataMember]
        public bool EnableAIByDefault { get; set; }

        /// <summary>
        /// Set false both here and in the constructor; the constructor's assignment runs after this
        /// initializer.
        /// </summary>
        [DataMember]
        public bool ApplyMasterReviewToPropagatedTranslations { get; set; } = false;

        public ContentAppSettings()
        {
            HideAddNewItem = false;
            HideDeleteItem = false;
            CheckTitleUniqueness = true;
            EnableAutoTranslate = true;
            EnablePersonas = false;
            EnableSocialReactions = false;
            EnablePermissionSettings = false;
            EnableContentDistributionSetting = false;
            LinkRequiredForQuickLinks = false;
            DeleteConfirmationForQuickLinks = false;
            IsPersonaSettingsRequired = false;
            EnableAI = false;
            EnableAIByDefault = false;
            ApplyMasterReviewToPropagatedTranslations = false;
        }

    }

    [Serializable, DataContract]
    public class Validation
    {
        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Width { get; set; }
        [DataMember]
        public string Height { get; set; }

        public Validation(string width, string height, string type = "Image")
        {
            Width = width;
            Height = height;
            Type = type;
        }
    }

    [Serializable, DataContract]
    public class Authorization
    {
        [DataMember]
        public StandardPermission Permission { get; set; }
        [DataMember]
        public string Role { get; set; }

        public Authorization(StandardPermission perm, string role)
        {
            Permission = perm;
            Role = role;
        }
    }

    [Serializable, DataContract]
    public class CustomSettingsField
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string HelpText { get; set; }
        [DataMember]
        public string Value { get; set; }
    }

    [Serializable, DataContract]
    public class Metadata
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public bool Display { get; set; }

        public Metadata(string name)
        {
            Name = name;
            Display = true;
        }

        public Metadata(string name, bool display)
        {
            Name = name;
            Display = display;
        }
    }

    [Serializable, DataContract]
    public class Refiner
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Field { get; set; }
        [DataMember]
        public RefinerType Type { get; set; }

        public Refiner(string name, string field, RefinerType type)
        {
            Name = name;
            Field = field;
            Type = type;
        }
    }

    [Serializable, DataContract]
    public class ListWorkflowMetadata
    {
        [DataMember]
        public string Id { get; set; } = string.Empty;
        [DataMember]
        public bool IsActive { get; set; } = false;
        [DataMember]
        public List<string> Properties { get; set; } = new List<string>();
    }


    [Serializable, DataContract]
    public class Curated
    {
        [DataMember]
        public string RootSiteId { get; set; }
        [DataMember]
        public string RootSiteTitle { get; set; }
        [DataMember]
        public string SiteId { get; set; }
        [DataMember]
        public string SiteTitle { get; set; }
        [DataMember]
        public string SiteUrl { get; set; }
        [DataMember]
        public string ContentType { get; set; }
        [DataMember]
        public List<CuratedList> CuratedList { get; set; }

        public Curated() {
        }
    }

    [Serializable, DataContract]
    public class CuratedList
    {
        [DataMember]
        public string ListTitle { get; set; }

    }

    [Serializable, DataContract]
    public class FieldMapping
    {

        /// <summary>
        /// Leaves every string and Validation null and every flag false, unlike the named
        /// constructors, which set ValidationString and Hint to empty strings.
        /// </summary>
        public FieldMapping()
        {
        }

        /// <summary>
        /// Chains to the five-argument constructor with isRequired set to false.
        /// </summary>
        public FieldMapping(string name, string id, FieldMappingType mappingType, Type dataType)
            : this(name, id, mappingType, dataType, false)
        {
        }

        /// <summary>
        /// Flags not set here, such as IsImage, IsMetaDataField and the auto-translate and
        /// auto-suggest flags, stay false; DisplayOrder stays 0 and Validation stays null.
        /// </summary>
        public FieldMapping(string name, string id, FieldMappingType mappingType, Type dataType, bool isRequired)
        {
            this.Name = name;
            this.ID = id;
            this.MappingType = mappingType;
            this.DataType = dataType;
            this.IsRequired = isRequired;
            this.ValidationString = "";
            this.Hint = "";
            this.IsHidden = false;

        }

        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public FieldMappingType MappingType { get; set; }
        [DataMember]
        public Type DataType { get; set; }
        [DataMember]
        public bool IsRequired { get; set; }
        [DataMember]
        public string ValidationString { get; set; }
        [DataMember]
        public string Hint { get; set; }
        [DataMember]
        public bool IsMetaDataField { get; set; }
        [DataMember]
        public bool IsHidden { get; set; }
        [DataMember]
        public bool IsImage { get; set; }
        [DataMember]
        public bool IsAutoTranslate { get; set; }
        [DataMember]
        public bool CanAutoTranslate { get; set; }
        [DataMember]
        public bool CanAutoSuggest { get; set; }
        [DataMember]
        public bool IsAutoSuggestion { get; set; }
        [DataMember]
        public Validation Validation { get; set; }
        [DataMember]
        public int DisplayOrder { get; set; }
        [DataMember]
        public string ColumnType { get; set; }
        [DataMember]
        public MappingFieldType FieldType { get; set; }
        [DataMember]
        public string InternalName { get; set; }
        [DataMember]
        public string ColumnView { get; set; }
        [DataMember]
        public string MaxChar { get; set; }
        [DataMember]
        public string MinChar { get; set; }
        [DataMember]
        public string SPMaxChar { get; set; }
        [DataMember]
        public bool IsRichTextField { get; set; }
        [DataMember]
        public string MappedFlowChoiceProperty { get; set; }
    }

    [Serializable, DataContract]
    public class FriendlyUrls
    {
        [DataMember]
        public string ListName { get; set; }

        [DataMember]
        public Guid ListId { get; set; }

        [DataMember]
        public List<FriendlyUrlColumn> FriendlyUrlColumns { get; set; }
    }

    [Serializable, DataContract]
    public class FriendlyUrlColumn
    {
        [DataMember]
        public string ColumnName { get; set; }

        [DataMember]
        public Guid ColumnId { get; set; }
    }

    [Serializable, DataContract]
    public class LinkResource
    {
        public LinkResource()
        {

        }
        public LinkResource(BrowseLink link, string listId, string friendlyUrlColumn)
        {
            Link = link;
            ListId = listId;
            FriendlyUrlColumn = friendlyUrlColumn;
        }

        [DataMember]
        public BrowseLink Link { get; set; }
        [DataMember]
        public string ListId { get; set; }
        [DataMember]
        public string FriendlyUrlColumn { get; set; }
    }

    [Serializable, DataContract]
    public class BrowseLink
    {
        public BrowseLink(BrowseLinkType linkType)
        {
            // Stores the enum member's name, lower-cased with ToLower, which follows the current
            // culture.
            LinkType = linkType.ToString().ToLower();
        }

        /// <summary>
        /// The setter is private, so other code can set LinkType only through the constructor or
        /// CreateBrowseLink.
        /// </summary>
        [DataMember]
        public string LinkType { get; private set; }

        /// <summary>
        /// Wraps the parsed type in a new BrowseLink. Text it cannot parse returns null rather than
        /// throwing, so callers must check the result, and the input must be non-null because
        /// ToUpper is called on it.
        /// </summary>
        public static BrowseLink CreateBrowseLink(string browseLinkType)
        {
            BrowseLinkType linkType;
            // The text is upper-cased before a case-sensitive TryParse, so it matches a member
            // only if that member's name is spelled in upper case. TryParse also accepts numeric
            // strings such as "1".
            if (Enum.TryParse(browseLinkType.ToUpper(), out linkType))
            {
                return new BrowseLink(linkType);
            }
            return null;
        }
    }


    /// <summary>
    /// Defines the look up value that will be used to search for the item on the remote list.
    /// </summary>
    [Serializable]
    public class MappingFieldLookupValue
    {
        /// <summary>
        /// The look up value.
        /// </summary>
        public string LookupId { get; set; }
    }
}
