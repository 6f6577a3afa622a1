/*
 * Turns the comma-separated strings of FetchProperties into arrays and lists once, at
 * construction. All members are get-only afterwards. Seven members are string arrays and nine are
 * List<string>. Null or empty input mostly becomes an empty collection. Only AcceptGroups and
 * GroupNameSlicer are lowercased. Entries are never trimmed, so spaces after commas stay in the
 * values.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.PeopleSync.Core.Entities
{
    public class FetchPropertyList
    {
        public FetchPropertyList(FetchProperties properties)
        {
            // With no settings object, the constructor leaves every property null rather than
            // empty, so readers must handle null.
            if (properties == null)
            {
                return;
            }

            // These four settings become empty arrays when absent from the config. Other optional
            // settings become empty collections.
            this.UserProperties = properties.UserProperties?.Split(',') ?? new string[] { };
            // Unlike the four null-coalescing lines, IsNullOrEmpty also turns an empty string into
            // an empty array here, instead of an array holding one empty entry.
            this.DelveProperties = string.IsNullOrEmpty(properties.DelveProperties) ? new string[] {} : properties.DelveProperties.Split(',');
            this.UserExtendedProperties = properties.UserExtendedProperties?.Split(',') ?? new string[] { };
            this.GroupProperties = properties.GroupProperties?.Split(',') ?? new string[] { };
            this.PersonaUserProperties = !string.IsNullOrEmpty(properties.PersonaUserProperties) ? properties.PersonaUserProperties.Split(',') : new string[] { };
            this.UserGroupUserProperties = !string.IsNullOrEmpty(properties.UserGroupUserProperties) ? properties.UserGroupUserProperties.Split(',') : new string[] { };
            this.ExpandProperties = properties.ExpandProperties?.Split(',') ?? new string[] { };
            this.SkipUsersList = string.IsNullOrEmpty(properties.SkipUsers) ? new List<string>() : properties.SkipUsers.Split(',').ToList();
            this.SkipGroupsList = string.IsNullOrEmpty(properties.SkipGroups) ? new List<string>() : properties.SkipGroups.Split(',').ToList();
            // Only this list and GroupNameSlicerList are lowercased. For example, "Sales,HR"
            // becomes "sales" and "hr".
            this.AcceptGroupsList = string.IsNullOrEmpty(properties.AcceptGroups) ? new List<string>() : properties.AcceptGroups.ToLower().Split(',').ToList();
            this.LargeContentPropertiesList = string.IsNullOrEmpty(properties.LargeContentProperties) ? new List<string>() : properties.LargeContentProperties.Split(',').ToList();
            this.DateTimeOffsetPropertiesList = string.IsNullOrEmpty(properties.DateTimeOffsetProperties) ? new List<string>() : properties.DateTimeOffsetProperties.Split(',').ToList();
            this.ConvertValueToLowerCaseList = string.IsNullOrEmpty(properties.ConvertValueToLowerCase) ? new List<string>() : properties.ConvertValueToLowerCase.Split(',').ToList();
            this.BooleanPropertiesList = string.IsNullOrEmpty(properties.BooleanProperties) ? new List<string>() : properties.BooleanProperties.Split(',').ToList();

            this.SavePeoplePictureAsList = string.IsNullOrEmpty(properties.SavePeoplePictureAs) ? new List<string>() : properties.SavePeoplePictureAs.Split(',').ToList();
            // A custom separator is allowed only for the group name slicer. It falls back to a
            // comma when not set.
            var groupNameSlicerSplitter = string.IsNullOrEmpty(properties.GroupNameSlicerSplitter) ? "," : properties.GroupNameSlicerSplitter;
            // Example: "Dev;QA" with splitter ";" gives "dev" and "qa". With no splitter it stays
            // one entry, "dev;qa".
            this.GroupNameSlicerList = string.IsNullOrEmpty(properties.GroupNameSlicer) ? new List<string>() : properties.GroupNameSlicer.ToLower().Split(groupNameSlicerSplitter).ToList();
            // Exactly ten entries are kept. Eleven or more log an error and leave the list empty,
            // so no slicing is configured.
            if (this.GroupNameSlicerList.Count > 10)
            {
                ConsoleLogger.ShowError("Skipping the configuration of GroupNameSlicer, as more than 10 groups configured.");
                this.GroupNameSlicerList = new List<string>();
            }
        }

        public string[] UserProperties { get; }

        public string[] DelveProperties { get; }

        public string[] UserExtendedProperties { get; }

        public string[] GroupProperties { get; }

        public string[] PersonaUserProperties { get; }

        public string[] UserGroupUserProperties { get; }

        public string[] ExpandProperties { get; }

        public List<string> SkipGroupsList { get; }

        public List<string> SkipUsersList { get; }

        public List<string> AcceptGroupsList { get; }

        public List<string> LargeContentPropertiesList { get; }

        public List<string> ConvertValueToLowerCaseList { get; }

        public List<string> GroupNameSlicerList { get; }

        public List<string> DateTimeOffsetPropertiesList { get; }

        public List<string> BooleanPropertiesList { get; }

        public List<string> SavePeoplePictureAsList { get; }
    }
}
