/*
 * Data-contract entity types that describe a configured app and the pieces it is built from:
 * fields, metadata, refiners, previews, links, authorization rules and custom settings.
 * AppConfiguration extends App with these collections plus feature flags, and its constructor
 * gives every collection an empty instance and every flag a fixed default. The small types
 * Validation, Authorization, Metadata and Refiner are plain carriers set through their
 * constructors. The theme and app-type response classes at the end carry no [DataContract], unlike
 * the rest of the file.
 */
using Zenlatro.Common.Enums;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Mime;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{
    [Serializable]
    [DataContract]
    public class AppConfiguration : App
    {

        /// <summary>
        /// Data-contract deserialization does not run this constructor, so these empty collections
        /// and flag defaults apply only to objects built in code; a deserialized instance keeps
        /// null for any collection absent from the payload.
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
            // NameValueCollection can hold several values under one key, unlike FieldMappings,
            // which allows only one value per key.
            Settings = new NameValueCollection();
            Group = new List<string>();
            Links = new List<LinkResource>();
            FriendlyUrls = new List<FriendlyUrls>();
            HideAddNewItem = false;
            // HideDeleteItem, CheckTitleUniqueness and EnableAutoTranslate default to true here;
            // every other flag set in this constructor defaults to false.
            HideDeleteItem = true;
            CheckTitleUniqueness = true;
            EnableAutoTranslate = true;
            EnablePersonas = false;
            EnableSocialReactions = false;
            IsPersonaSettingsRequired = false;
            CustomSettings = new List<CustomSettingsField>();
            Template = string.Empty;
            EnablePermissionSettings = false;
            EnableContentDistributionSetting = false;
            Curated = new List<Curated>();
            LinkRequiredForQuickLinks = false;
            DeleteConfirmationForQuickLinks = false;
        }


        /// <summary>
        /// Only properties marked [DataMember] take part in data-contract serialization of this
        /// type.
        /// </summary>
        [DataMember]
        public List<string> Locations { get; set; }
        [DataMember]
        public List<FieldMapping> Fields { get; set; }
        [DataMember]
        public List<Metadata> Metadata { get; set; }
        [DataMember]
        public List<Refiner> Refiners { get; set; }
        [DataMember]
        public List<Preview> Previews { get; set; }
        [DataMember]
        public Dictionary<string, string> FieldMappings { get; set; }
        [DataMember]
        public NameValueCollection Settings { get; set; }
        [DataMember]
        public List<CustomSettingsField> CustomSettings { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public List<LinkResource> Links { get; set; }
        [DataMember]
        public List<FriendlyUrls> FriendlyUrls { get; set; }
        [DataMember]
        public List<string> Group { get; set; }
        [DataMember]
        public string SortField { get; set; }
        [DataMember]
        public string ActiveField { get; set; }
        [DataMember]
        public string DefaultImagePath { get; set; }
        /// <summary>
        /// EnableComments is not set in the constructor, so it starts as false.
        /// </summary>
        [DataMember]
        public bool EnableComments { get; set; }
        [DataMember]
        public bool HideAddNewItem { get; set; }
        [DataMember]
        public bool HideDeleteItem { get; set; }
        [DataMember]
        public bool EnableAutoTranslate { get; set; }
        [DataMember]
        public bool EnableSocialReactions { get; set; }
        [DataMember]
        public bool EnablePersonas { get; set; }
        [DataMember]
        public bool IsPersonaSettingsRequired { get; set; }
        [DataMember]
        public string Template { get; set; }
        /// <summary>
        /// EnableCreatedByFilter is not set in the constructor either, so it also starts as false.
        /// </summary>
        [DataMember]
        public bool EnableCreatedByFilter { get; set; }
        [DataMember]
        public bool CheckTitleUniqueness { get; set; }
        [DataMember]
        public bool EnablePermissionSettings { get; set; }
        [DataMember]
        public bool EnableContentDistributionSetting { get; set; }
        [DataMember]
        public List<Curated> Curated { get; set; }

        [DataMember]
        public bool LinkRequiredForQuickLinks { get; set; }
        [DataMember]
        public bool DeleteConfirmationForQuickLinks { get; set; }
    }

    /// <summary>
    /// Width and Height are kept as strings, not numbers, and Type falls back to "Image" when the
    /// caller omits it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class Validation
    {
        //Image, Document
        public Validation(string width, string height, string type = "Image")
        {
            Width = width;
            Height = height;
            Type = type;
        }

        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Width { get; set; }
        [DataMember]
        public string Height { get; set; }
    }

    [Serializable]
    [DataContract]
    public class Authorization
    {
        /// <summary>
        /// Pairs one standard permission with one role name; a role that needs several permissions
        /// takes several entries.
        /// </summary>
        public Authorization(Security.StandardPermission perm, string role)
        {
            Permission = perm;
            Role = role;
        }

        [DataMember]
        public Security.StandardPermission Permission { get; set; }
        [DataMember]
        public string Role { get; set; }
    }


    [Serializable]
    [DataContract]
    public class Metadata
    {
        /// <summary>
        /// The one-argument form sets Display to true, so new Metadata("x") matches new
        /// Metadata("x", true).
        /// </summary>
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
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public bool Display { get; set; }
    }

    [Serializable]
    [DataContract]
    public class CustomSettingsField
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string HelpText { get; set; }
        [DataMember]
        public string Value { get; set; }
    }

    [Serializable]
    [DataContract]
    public class Refiner
    {
        /// <summary>
        /// Binds a display name to the field it filters on and to the kind of refiner given by
        /// RefinerType.
        /// </summary>
        public Refiner(string name, string field, RefinerType type)
        {
            Name = name;
            Field = field;
            Type = type;
        }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Field { get; set; }
        [DataMember]
        public RefinerType Type { get; set; }
    }

    // Used for Setting Theme for Management App
    public class AppManagerThemes
    {
        /// <summary>
        /// Theme and AppManagerThemes carry no serialization attributes, so a data-contract
        /// serializer writes all of their public read/write properties.
        /// </summary>
        public Theme[] Themes { get; set; }
    }

    public class Theme
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string ThemeColor { get; set; }
        public string ThemeSecondaryColor { get; set; }
    }

    /// <summary>
    /// Marked only [Serializable], without [DataContract], so none of its properties needs
    /// [DataMember] to be serialized.
    /// </summary>
    [Serializable]
    public class AppTypeResponse
    {

        public string Name { get; set; }

        public Enums.AppCategory AppType { get; set; }
        public bool Enabled { get; set; }
        public string AdminGroup { get; set; }

    }
}
