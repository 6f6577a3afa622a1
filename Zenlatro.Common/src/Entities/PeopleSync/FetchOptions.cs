/*
 * Holds the people-sync settings objects: switches for what gets synced, saved bookmarks and
 * timestamps for sync progress, JSON field-name maps, and comma-separated property lists.
 * FieldMappings builds its dictionaries in its constructors, either from its own default JSON
 * strings or from a mapping file whose top-level sections replace those defaults one section at a
 * time. FetchPropertyList takes a FetchProperties instance and splits each of its comma-separated
 * strings once, so callers read arrays and lists instead of raw text. Most members carry
 * DataMember, and many carry DisplayName labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenlatro.Common.Entities.PeopleSync
{
    /// <summary>
    /// Defines the <see cref="FetchOptions" />
    /// </summary>
    /// 
    public class FetchOptions
    {

        /// <summary>
        /// Tags and types default to off, while every other switch in this class defaults to on. A
        /// fresh instance therefore syncs users, groups, nested groups and users with no group, but
        /// no tags or types.
        /// </summary>
        [DataMember]
        [DisplayName("Can Sync Tags?")]
        public bool SyncTags { get; set; } = false;


        [DataMember]
        [DisplayName("Can Sync Types?")]
        public bool SyncTypes { get; set; } = false;

        [DataMember]
        [DisplayName("Can Sync Users?")]
        public bool SyncUsers { get; set; } = true;

        [DataMember]
        [DisplayName("Can Sync Groups?")]
        public bool SyncGroups { get; set; } = true;

        [DataMember]
        [DisplayName("Can Sync Nested Groups?")]
        public bool SyncNestedGroups { get; set; } = true;

        [DataMember]
        [DisplayName("Can Sync Users Assigned to No Groups?")]
        public bool SyncUsersAssignedToNoGroups { get; set; } = true;

        [DataMember]
        [DisplayName("Can Track User Group Change?")]
        public bool TrackUserGroupChange { get; set; } = true;

        [DataMember]
        [DisplayName("Can Track User Persona Change?")]
        public bool TrackUserPersonaChange { get; set; } = true;

        [DataMember]
        [DisplayName("Can Merge Group Fields to User Group?")]
        public bool MergeGroupFieldsToUserGroup { get; set; } = true;
    } 

    /// <summary>
    /// Keeps separate full and delta bookmarks and separate last-synced and data-changed times for
    /// users and for groups.
    /// </summary>
    public class SyncBookmarks
    {
        /// <summary>
        /// Only the two user bookmarks are checked, so group bookmarks alone leave this false. The
        /// test compares against string.Empty, so a null bookmark also counts as set.
        /// </summary>
        [IgnoreDataMember]
        public bool IsSyncBookmarked { get => UserBookmark != string.Empty || UserDeltaBookmark != string.Empty; }

         /// <summary>
        /// Gets or sets the UserBookmark
        /// </summary>
        [DataMember]
        public string UserBookmark { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the GroupBookmark
        /// </summary>
        [DataMember]
        public string GroupBookmark { get; set; } = string.Empty;

        /// <summary>
        /// The delta bookmarks start empty like the full ones, and IsSyncBookmarked reads only the
        /// user one.
        /// </summary>
        [DataMember]
        public string UserDeltaBookmark { get; set; } = string.Empty;

        [DataMember]
        public string GroupDeltaBookmark { get; set; } = string.Empty;

        /// <summary>
        /// All four timestamps start at DateTimeOffset.MinValue, so any real time compares later
        /// than the value on a fresh instance.
        /// </summary>
        [DataMember]
        public DateTimeOffset GroupLastSyncedOn { get; set; } = DateTimeOffset.MinValue;

        [DataMember]
        public DateTimeOffset GroupDataChangedOn { get; set; } = DateTimeOffset.MinValue;

        [DataMember]
        public DateTimeOffset UserLastSyncedOn { get; set; } = DateTimeOffset.MinValue;

        [DataMember]
        public DateTimeOffset UserDataChangedOn { get; set; } = DateTimeOffset.MinValue;

    }

    /// <summary>
    /// Turns JSON string-to-string maps into dictionaries for users, groups, user groups, persona
    /// and user preferences, plus a field prefix and a list of excluded names.
    /// </summary>
    public class FieldMappings
    {
        /// <summary>
        /// Property initializers run before this body, so every source below still holds its
        /// default. SyncFieldPrefix becomes "" and the default PrefixExclude splits into 9 names.
        /// </summary>
        public FieldMappings()
        {
            this.SyncFieldPrefix = Prefix;
            // Split(',') does not trim, so "a, b" yields "a" and " b" with a leading space.
            this.SyncFieldPrefixExcludes = string.IsNullOrEmpty(this.PrefixExclude) ? new List<string>() : this.PrefixExclude.Split(',').ToList();
            // Persona defaults to "{}", which gives an empty dictionary rather than null.
            this.UserSyncFields = GetMappingFields(this.Users);
            this.GroupSyncFields = GetMappingFields(this.Groups);
            this.UserGroupSyncFields = GetMappingFields(this.UserGroups);
            this.PersonaSyncFields = GetMappingFields(this.Persona);
            this.UserPreferenceSyncFields = GetMappingFields(this.UserPreferences);
        }

        /// <summary>
        /// Reads the mapping file next to the executing assembly, or in a subfolder when an
        /// environment is given. For example, fieldMapping "map.json" with environment "dev"
        /// resolves to "&lt;assemblyDir&gt;/dev/map.json".
        /// </summary>
        public FieldMappings(string fieldMapping, string environment = null)
        {
            // The mapping file is optional: when it does not exist, every value below falls back
            // to this instance's default property value.
            var rdFile = string.IsNullOrEmpty(environment) ?
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fieldMapping) :
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), environment, fieldMapping);

            // The file value is held in a local only, so the PrefixExclude property keeps its
            // default while SyncFieldPrefixExcludes follows the file.
            var prefixExclude = GetMappingValue(rdFile, "PrefixExclude", this.PrefixExclude);
            // Each GetMappingValue and GetMappingFields call reads and parses the file again,
            // seven times in all here. A malformed file throws on the first of these calls.
            this.SyncFieldPrefix = GetMappingValue(rdFile, "Prefix", this.Prefix);
            this.SyncFieldPrefixExcludes = string.IsNullOrEmpty(prefixExclude) ? new List<string>() : prefixExclude.Split(',').ToList();
            // A section found in the file replaces the whole default map for that section; its
            // entries are not merged with the defaults.
            this.GroupSyncFields = GetMappingFields(rdFile, "Groups", this.Groups);
            this.UserSyncFields = GetMappingFields(rdFile, "Users", this.Users);
            this.UserGroupSyncFields = GetMappingFields(rdFile, "UserGroups", this.UserGroups);
            this.PersonaSyncFields = GetMappingFields(rdFile, "Persona", this.Persona);
            this.UserPreferenceSyncFields = GetMappingFields(rdFile, "UserPreferences", this.UserPreferences);
        }

        [DataMember]
        public string Prefix { get; set; } = "";

        /// <summary>
        /// Set only by the constructors, from Prefix or from the file's "Prefix" key.
        /// </summary>
        [DataMember]
        public string SyncFieldPrefix { get; private set; }

        [DataMember]
        public List<string> SyncFieldPrefixExcludes { get; private set; }

        /// <summary>
        /// Comma-separated with no spaces, because the constructors split on ',' without trimming.
        /// </summary>
        [DataMember]
        public string PrefixExclude { get; set; } = "type,objectType,odata.type,objectId,userType,Id,mail,object,userPrincipalName";

        /// <summary>
        /// A JSON object of string pairs. Keys such as "+department" are kept exactly as written,
        /// since nothing in this class strips a leading symbol.
        /// </summary>
        [DataMember]
        public string Users { get; set; } = "{\"onPremisesSyncEnabled\": \"dirSyncEnabled\", \"businessPhones\": \"businessphones\", \"id\": \"objectId\", \"+department\": \"department_keyword\", \"+jobTitle\": \"jobTitle_keyword\", \"+givenName\": \"givenName_keyword\", \"+surname\": \"surname_keyword\", \"+objectId\": \"userId\"}";

        [DataMember]
        public string Groups { get; set; } = "{\"id\": \"objectId\", \"+objectId\": \"groupId\", \"+displayName\": \"groupName\" }";

        [DataMember]
        public string UserGroups { get; set; } = "{\"visibility\": \"visibility\", \"tags\": \"tags\", \"types\": \"types\" }";

        [DataMember]
        public string Persona { get; set; } = "{}";

        /// <summary>
        /// The "~1033" key is stored verbatim like any other key.
        /// </summary>
        [DataMember]
        public string UserPreferences { get; set; } = "{\"~1033\": \"aklanguageid\" }";

        /// <summary>
        /// These five dictionaries have private setters and are filled only by the constructors.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> UserSyncFields { get; private set; }

        [DataMember]
        public Dictionary<string, string> GroupSyncFields { get; private set; }

        [DataMember]
        public Dictionary<string, string> UserGroupSyncFields { get; private set; }

        [DataMember]
        public Dictionary<string, string> PersonaSyncFields { get; private set; }

        [DataMember]
        public Dictionary<string, string> UserPreferenceSyncFields { get; private set; }

        /// <summary>
        /// A null or empty config gives an empty dictionary. Otherwise Newtonsoft deserializes the
        /// text, and invalid JSON throws.
        /// </summary>
        private static Dictionary<string, string> GetMappingFields(string config)
        {
            var result = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(config))
            {
                result = JsonConvert.DeserializeObject<Dictionary<string, string>>(config);
            }

            return result;
        }

        /// <summary>
        /// The default is always parsed first, so a bad default string throws even when the file
        /// has the section. A missing file returns the parsed default. For example, a file holding
        /// {"Groups": {"id": "objectId"}} leaves GroupSyncFields with that one entry, without the
        /// "+objectId" and "+displayName" defaults.
        /// </summary>
        private static Dictionary<string, string> GetMappingFields(string path, string mapKey, string defaultValue)
        {
            var fieldsMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(defaultValue);

            if (!File.Exists(path)) return fieldsMap;

            var fields = File.ReadAllText(path);
            // JObject.Parse needs a JSON object at the top level of the file. An array or other
            // value throws here.
            var jObject = JObject.Parse(fields);
            if (jObject[mapKey] != null)
            {
                // The token is serialized back to text and deserialized again to turn the section
                // into a string dictionary.
                fieldsMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(jObject[mapKey]));
            }

            return fieldsMap;
        }

        /// <summary>
        /// Works like the dictionary overload but returns a single scalar value. JObject lookup is
        /// case-sensitive, so "prefix" does not match "Prefix".
        /// </summary>
        private static string GetMappingValue(string path, string mapKey, string defaultValue)
        {
            var value = defaultValue;

            if (!File.Exists(path)) return value;

            var fields = File.ReadAllText(path);
            var jObject = JObject.Parse(fields);
            // For a JSON string, ToString returns the bare text without quotes.
            value = jObject[mapKey] != null ? jObject[mapKey].ToString() : defaultValue;

            return value;
        }



    }

    /// <summary>
    /// Read-only parsed view of FetchProperties. The constructor is the only place any property
    /// except AcceptCustomFilterPropertiesList is set.
    /// </summary>
    public class FetchPropertyList
    {
        public FetchPropertyList(FetchProperties properties)
        {

            // With null input the constructor returns at once, so every array and list below stays
            // null rather than empty.
            if (properties == null) return;
            // These four are split without an empty check. An empty value gives a one-element
            // array holding "", and a null value an empty array. ExpandProperties is empty by default.
            this.UserProperties = properties.UserProperties?.Split(',') ?? new string[0];
            // Unlike the lines around it, this one checks for empty first, so an empty
            // DelveProperties gives an empty array. The default DelveProperties is "".
            this.DelveProperties = string.IsNullOrEmpty(properties.DelveProperties) ? new string[0] : properties.DelveProperties.Split(',');
            this.UserExtendedProperties = properties.UserExtendedProperties?.Split(',') ?? new string[0];
            this.GroupProperties = properties.GroupProperties?.Split(',') ?? new string[0];
            // Both persona and user-group property strings default to "", and this check turns
            // them into empty arrays.
            this.PersonaUserProperties = !string.IsNullOrEmpty(properties.PersonaUserProperties) ? properties.PersonaUserProperties.Split(',') : new string[0];
            this.UserGroupUserProperties = !string.IsNullOrEmpty(properties.UserGroupUserProperties) ? properties.UserGroupUserProperties.Split(',') : new string[0];
            this.ExpandProperties = properties.ExpandProperties?.Split(',') ?? new string[0];
            // The list properties all use the empty check, so "" or null gives an empty list,
            // never a list holding "".
            this.SkipUsersList = string.IsNullOrEmpty(properties.SkipUsers) ? new List<string>() : properties.SkipUsers.Split(',').ToList();
            this.SkipGroupsList = string.IsNullOrEmpty(properties.SkipGroups) ? new List<string>() : properties.SkipGroups.Split(',').ToList();
            this.AcceptGroupsList = string.IsNullOrEmpty(properties.AcceptGroups) ? new List<string>() : properties.AcceptGroups.Split(',').ToList();
            this.AcceptUsersList = string.IsNullOrEmpty(properties.AcceptUsers) ? new List<string>() : properties.AcceptUsers.Split(',').ToList();
            this.LargeContentPropertiesList = string.IsNullOrEmpty(properties.LargeContentProperties) ? new List<string>() : properties.LargeContentProperties.Split(',').ToList();
            this.DateTimeOffsetPropertiesList = string.IsNullOrEmpty(properties.DateTimeOffsetProperties) ? new List<string>() : properties.DateTimeOffsetProperties.Split(',').ToList();
            this.BooleanPropertiesList = string.IsNullOrEmpty(properties.BooleanProperties) ? new List<string>() : properties.BooleanProperties.Split(',').ToList();
            // The default "userPrincipalName,mail" gives two entries.
            SavePeoplePictureAsList = string.IsNullOrEmpty(properties.SavePeoplePictureAs) ? new List<string>() : properties.SavePeoplePictureAs.Split(',').ToList();
            // The default "userPrincipalName,mail,userEmail" gives three entries. The names keep
            // their case; only GroupNameSlicer and AcceptCustomFilterProperties are lowercased.
            this.ConvertValueToLowerCaseList = string.IsNullOrEmpty(properties.ConvertValueToLowerCase) ? new List<string>() : properties.ConvertValueToLowerCase.Split(',').ToList();

            // Only the first character of the splitter is used, so "||" splits on '|'. A null or
            // empty splitter falls back to a comma.
            var splitter = string.IsNullOrEmpty(properties.GroupNameSlicerSplitter) ? "," : properties.GroupNameSlicerSplitter;
            // The slicer text is lowercased before splitting, so "Sales;HR" with splitter ";"
            // gives ["sales", "hr"].
            this.GroupNameSlicerList = string.IsNullOrEmpty(properties.GroupNameSlicer) ? new List<string>() : properties.GroupNameSlicer.ToLower().Split(splitter[0]).ToList();
            // More than 10 entries discards the whole list and leaves it empty. Exactly 10 entries
            // are kept.
            if(this.GroupNameSlicerList.Count > 10)
            {
                this.GroupNameSlicerList = new List<string>();
            }

            // Lowercased like the group slicer, but always split on a comma.
            this.AcceptCustomFilterPropertiesList = string.IsNullOrEmpty(properties.AcceptCustomFilterProperties) ? new List<string>() : properties.AcceptCustomFilterProperties.ToLower().Split(',').ToList();
        }

        /// <summary>
        /// Gets the UserProperties
        /// </summary>
        public string[] UserProperties { get; }

        /// <summary>
        /// Gets the DelveProperties
        /// </summary>
        public string[] DelveProperties { get; }

        /// <summary>
        /// Gets the UserExtendedProperties
        /// </summary>
        public string[] UserExtendedProperties { get; }

        /// <summary>
        /// Gets the GroupProperties
        /// </summary>
        public string[] GroupProperties { get; }

        /// <summary>
        /// Gets the PersonaUserProperties
        /// </summary>
        public string[] PersonaUserProperties { get; }

        /// <summary>
        /// Gets the UserGroupUserProperties
        /// </summary>
        public string[] UserGroupUserProperties { get; }

        /// <summary>
        /// Gets the ExpandProperties
        /// </summary>
        public string[] ExpandProperties { get; }

        /// <summary>
        /// Gets the AcceptGroupsList
        /// </summary>
        public List<string> AcceptGroupsList { get; }

        /// <summary>
        /// Gets the AcceptUsersList
        /// </summary>
        public List<string> AcceptUsersList { get; }

        /// <summary>
        /// Gets the SkipGroupsList
        /// </summary>
        public List<string> SkipGroupsList { get; }

        /// <summary>
        /// Gets the SkipUsersList
        /// </summary>
        public List<string> SkipUsersList { get; }

        /// <summary>
        /// Gets the LargeContentPropertiesList
        /// </summary>
        public List<string> LargeContentPropertiesList { get; }

        /// <summary>
        /// Gets the DateTimeOffsetPropertiesList
        /// </summary>
        public List<string> DateTimeOffsetPropertiesList { get; }

        /// <summary>
        /// Gets the BooleanPropertiesList
        /// </summary>
        public List<string> BooleanPropertiesList { get; }

        /// <summary>
        /// Gets the ConvertValueToLowerCaseList
        /// </summary>
        public List<string> ConvertValueToLowerCaseList { get; }

        /// <summary>
        /// Gets the GroupNameSlicerList
        /// </summary>
        public List<string> GroupNameSlicerList { get; }

        /// <summary>
        /// Gets the SavePeoplePictureAsList
        /// </summary>
        public List<string> SavePeoplePictureAsList { get; }

        /// <summary>
        /// The only property here with a public setter, so callers can replace it after
        /// construction.
        /// </summary>
        public List<string> AcceptCustomFilterPropertiesList { get; set; }
    }

    /// <summary>
    /// Defines the <see cref="FetchProperties" />
    /// </summary>
    /// 
    public class FetchProperties
    {
        /// <summary>
        /// Gets or sets the TagExtension
        /// </summary>
        [DataMember]
        [DisplayName("Group Tag Extension")]
        public string TagExtension { get; set; } = "";

        /// <summary>
        /// Gets or sets the TypeExtension
        /// </summary>
        [DataMember]
        [DisplayName("Group Type Extension")]
        public string TypeExtension { get; set; } = "";

        /// <summary>
        /// Gets or sets the UserProperties
        /// </summary>
        [DataMember]
        [DisplayName("User Properties")]
        public string UserProperties { get; set; } = "id,accountEnabled,businessPhones,city,companyName,country,deletionTimestamp,department,onPremisesSyncEnabled,displayName,facsimileTelephoneNumber,givenName,jobTitle,mail,mailNickName,mobilePhone,objectType,officelocation,physicalDeliveryOfficeName,postalCode,preferredLanguage,sipProxyAddress,state,streetAddress,surname,telephoneNumber,usageLocation,userPrincipalName,userType,otherMails,provisionedPlans,provisioningErrors,proxyAddresses,schools,skills";

        /// <summary>
        /// Gets or sets the DelveProperties
        /// </summary>
        [DataMember]
        [DisplayName("Delve Properties")]
        public string DelveProperties { get; set; } = "";

        /// <summary>
        /// Gets or sets the UserExtendedProperties
        /// </summary>
        [DataMember]
        [DisplayName("User Extended Properties")]
        public string UserExtendedProperties { get; set; } = "Manager,AssignedLicenses,DirectReports,OtherProperties,UserPreferences";

        /// <summary>
        /// Gets or sets the GroupProperties
        /// </summary>
        [DataMember]
        [DisplayName("Group Properties")]
        public string GroupProperties { get; set; } = "id,description,displayName";

        /// <summary>
        /// Gets or sets the PersonaUserProperties
        /// </summary>
        [DataMember]
        [DisplayName("Persona User Properties")]
        public string PersonaUserProperties { get; set; } = "";

        /// <summary>
        /// Gets or sets the UserGroupUserProperties
        /// </summary>
        [DataMember]
        [DisplayName("User Group User Properties")]
        public string UserGroupUserProperties { get; set; } = "";

        /// <summary>
        /// Gets or sets the AcceptGroups
        /// </summary>
        [DataMember]
        [DisplayName("Accept Groups")]
        public string AcceptGroups { get; set; } = "";

        /// <summary>
        /// Gets or sets the AcceptUsers
        /// </summary>
        [DataMember]
        [DisplayName("Accept Users")]
        public string AcceptUsers { get; set; } = "";

        /// <summary>
        /// Gets or sets the SkipGroups
        /// </summary>
        [DataMember]
        [DisplayName("Skip Groups")]
        public string SkipGroups { get; set; } = "";

        /// <summary>
        /// Gets or sets the SkipUsers
        /// </summary>
        [DataMember]
        [DisplayName("Skip Users")]
        public string SkipUsers { get; set; } = "";

        /// <summary>
        /// Gets or sets the LargeContentProperties
        /// </summary>
        [DataMember]
        [DisplayName("Large Content Properties")]
        public string LargeContentProperties { get; set; } = "";

        /// <summary>
        /// Gets or sets the DateTimeOffsetProperties
        /// </summary>
        [DataMember]
        [DisplayName("Date Time Offset Properties")]
        public string DateTimeOffsetProperties { get; set; } = "";

        /// <summary>
        /// Gets or sets the BooleanProperties
        /// </summary>
        [DataMember]
        [DisplayName("Boolean Properties")]
        public string BooleanProperties { get; set; } = "";

        /// <summary>
        /// Gets or sets the ExpandProperties
        /// </summary>
        [DataMember]
        [DisplayName("Expand Properties")]
        public string ExpandProperties { get; set; } = "";
        
        /// <summary>
        /// Gets or sets the ConvertValueToLowerCase
        /// </summary>
        [DataMember]
        [DisplayName("Convert Value to Lowercase")]
        public string ConvertValueToLowerCase { get; set; } = "userPrincipalName,mail,userEmail";
        
        /// <summary>
        /// Gets or sets the GroupNameSlicer
        /// </summary>
        [DataMember]
        [DisplayName("Group Name Slicer")]
        public string GroupNameSlicer { get; set; } = "";

        /// <summary>
        /// Has no DisplayName. FetchPropertyList uses only its first character, and "" falls back
        /// to ','.
        /// </summary>
        [DataMember]
        public string GroupNameSlicerSplitter { get; set; } = ",";
        
        /// <summary>
        /// Each comma-separated entry becomes one item in SavePeoplePictureAsList.
        /// </summary>
        [DataMember]
        [DisplayName("Save People Picture As")]
        public string SavePeoplePictureAs { get; set; } = "userPrincipalName,mail";

        /// <summary>
        /// Gets or sets the AcceptCustomFilterProperties
        /// </summary>
        [DataMember]
        [DisplayName("Accept Custom Filter Properties")]
        public string AcceptCustomFilterProperties { get; set; } = "";

    }
}
