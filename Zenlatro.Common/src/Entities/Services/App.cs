/*
 * Defines the app entities that make up a site's configuration and the context built from it. App
 * carries an app's identity, display and access data, and IsContentApp classifies an app by its
 * Type string. ApplicationConfiguration groups lists of AppConfiguration under string keys,
 * alongside site-level settings. Its Clone makes a deep copy through a binary round trip, while
 * App.Clone makes only a shallow copy. ApplicationContext pairs such a configuration with URLs,
 * language ids and a settings map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.Security;
using Zenlatro.Common.Enums;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Services
{
    [Serializable, DataContract]
    public class App : Entity<App>, ICloneable
    {
        /// <summary>
        /// Json.NET writes this as lower-case "id" because of JsonProperty; the other App members
        /// keep their own names.
        /// </summary>
        [DataMember, JsonProperty("id")]
        public string Id { get; set; }

        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Image { get; set; }

        [DataMember]
        public string SmallIcon { get; set; }

        [DataMember]
        public string RedirectUrl { get; set; }

        [DataMember]
        public string SiteId { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public bool ExcludeFromExplorerSearchResults { get; set; }

        /// <summary>
        /// App leaves this null, while AppConfiguration's constructor starts it as an empty list.
        /// </summary>
        [DataMember]
        public List<Authorization> Authorization { get; set; }

        [DataMember]
        public bool EnableAttachement { get; set; }

        public App()
        {
        }

        public App(bool defaults) : base(defaults)
        {
        }

        /// <summary>
        /// MemberwiseClone is shallow: the clone and the original share the same Authorization
        /// list, so adding to one list shows in both.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public bool IsContentApp()
        {
            // The nested conditionals reduce to a negated A || B || C, so the result is false only
            // when Type equals admin, reports or control, ignoring case: "Reports" gives false and
            // "news" gives true. Type must be non-null, because Equals is called on it.
            return !(Type.Equals("admin", StringComparison.InvariantCultureIgnoreCase)?true:false
                || Type.Equals("reports", StringComparison.InvariantCultureIgnoreCase) ? true : false
                || Type.Equals("control", StringComparison.InvariantCultureIgnoreCase) ? true : false);
        }
    }

    [Serializable]
    public class ApplicationConfiguration : Entity<ApplicationConfiguration>, ICloneable
    {
        public ApplicationConfiguration()
        {
            Apps = new Dictionary<string, List<AppConfiguration>>();
            DefaultImagePath = "";
            DefaultAvatar = "/images/ak-default-user.png";

            // Defaults to every AppType member name, joined by commas with no spaces, so an enum
            // with members A and B yields "A,B".
            ContentAppTypes = string.Join(",", Enum.GetNames(typeof(AppType)));
            SiteAddress = "";
        }

        public string SiteAddress { get; set; }
        public string DefaultImagePath { get; set; }
        public string DefaultAvatar { get; set; }
        public Dictionary<string, List<AppConfiguration>> Apps { get; set; }
        public string ConnectionString { get; set; }
        public string ViewSiteUrl { get; set; }
        public string SystemEmail { get; set; }
        public string DefaultMetaDataFields { get; set; }
        public string AdministratorGroup { get; set; }
        /// <summary>
        /// The types of items (content apps) that can link to one another.
        /// </summary>
        public string ContentAppTypes { get; set; }
        /// <summary>
        /// Flag to enable or disable multilingual content.
        /// </summary>
        public string MultilingualContentModeEnabled { get; set; }
        public string MultilingualFeatureKeyEnabled { get; set; }
        /// <summary>
        /// Stores whether list term set is being used for multilingual translation or not.
        /// </summary>
        public string UseListsAsMultilingual { get; set; }
        /// <summary>
        /// Flag to determine if the site is an upgraded site or not.
        /// </summary>
        public string UpgradeFrom48 { get; set; }
        /// <summary>
        /// MachineTranslatorKey
        /// </summary>
        public string MachineTranslatorKey { get; set; }
        /// <summary>
        /// AppManagerThemeKey
        /// </summary>
        public string AppManagerThemeKey { get; set; }
        public string ContentAppAdministratorGroup { get; set; }

        public string SiteTypes { get; set; }

        public object Clone()
        {
            // Deep copy through a serialize and deserialize round trip, so the Apps dictionary and
            // its lists come back as new objects. Every type reachable from this object, base
            // classes included, must be [Serializable] or Serialize throws.
            using (MemoryStream m = new MemoryStream())
            {
                BinaryFormatter b = new BinaryFormatter();
                b.Serialize(m, this);
                // Rewinds the stream after writing; without this Deserialize would start at the
                // end of the data and fail.
                m.Position = 0;
                return (ApplicationConfiguration)b.Deserialize(m);
            }
        }
    }

    [Serializable]
    public class ApplicationContext
    {
        /// <summary>
        /// Only Settings is initialized; Config and the string members stay null until they are
        /// assigned.
        /// </summary>
        public ApplicationContext()
        {
            Settings = new Dictionary<string, string>();
        }

        public string Url { get; set; }

        public string SPAppToken { get; set; }
        public string SPHostUrl { get; set; }
        public string SPAppWebUrl { get; set; }
        public string SPLanguage { get; set; }
        public ApplicationConfiguration Config { get; set; }
        public Dictionary<string, string> Settings { get; set; }
        public int DefaultLanguageId { get; set; }
        public int LanguageId { get; set; }
    }


    /// <summary>
    /// Defines the url value that will be used when updating the item on the remote list.
    /// </summary>
    [Serializable]
    public class MappingFieldUrlValue
    {
        /// <summary>
        /// The description of the link.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The url of the link.
        /// </summary>
        public string Url { get; set; }
    }
}
