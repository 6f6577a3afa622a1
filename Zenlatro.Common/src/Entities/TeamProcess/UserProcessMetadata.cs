/*
 * Turns a process definition into user-facing metadata in one language, with a fallback language.
 * It lists the searchable properties and their translated choice values, and the properties
 * reported by value, both sorted by their translated label. It also lists the ids of the inner
 * tasks and the translated report titles. Some report titles are copied to related report keys.
 */
using Zenlatro.Common.Enums;
using Zenlatro.Common.Enums.TeamProcess;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class UserProcessMetadata : UserProcessMetadataBase
    {
        public UserProcessMetadata() { }

        /// <summary>
        /// The base class handles the shared metadata. The property lists are created only when the
        /// definition has properties, and otherwise stay null.
        /// </summary>
        public UserProcessMetadata(Process source, int langId, int fallbackLangId) : base(source.Metadata, langId, fallbackLangId)
        {
            UseAnonymousSubmission = source.Metadata.UseAnonymousSubmission;
            if (!Validator.IsNullOrEmpty(source.Metadata.Properties))
            {
                SearchablePropertyNames = new List<IdName>();
                ValuesReportPropertyNames = new List<IdName>();
                PropertyValidValues = new Dictionary<string, List<IdName>>();
                bool reportPropertyValues = source.Metadata.PropertyValuesReportUsage != ReportUsage.None;
                foreach (KeyValuePair<string, MultilingualCustomProperty> kvp in source.Metadata.Properties)
                {
                    if (kvp.Value.IsSearchable)
                    {
                        SearchablePropertyNames.Add(new IdName(kvp.Key, kvp.Value.MultilingualLabel.GetTranslatedText(langId, fallbackLangId, kvp.Key)));
                        if (kvp.Value.PropertyType == CustomPropertyType.Choice)
                        {
                            // Each valid value keeps its raw Value as the Id and uses its
                            // translated label as the Name, with the raw value as the last
                            // fallback.
                            PropertyValidValues.Add(kvp.Key, kvp.Value.ValidValues.Select(v => new IdName(v.Value, v.Translations.GetTranslatedText(langId, fallbackLangId, v.Value))).ToList());
                        }
                    }
                    // Value reporting takes every property type except Choice, File and
                    // EmbeddedImage. A searchable property that passes this test appears in both
                    // lists.
                    if (reportPropertyValues && kvp.Value.PropertyType != CustomPropertyType.Choice &&
                        kvp.Value.PropertyType != CustomPropertyType.File && kvp.Value.PropertyType != CustomPropertyType.EmbeddedImage)
                    {
                        ValuesReportPropertyNames.Add(new IdName(kvp.Key, kvp.Value.MultilingualLabel.GetTranslatedText(langId, fallbackLangId, kvp.Key)));
                    }
                }

                // The sort is by the translated label, not the key, so the order changes with the
                // language.
                SearchablePropertyNames.Sort((a, b) => a.Name.CompareTo(b.Name));
                ValuesReportPropertyNames.Sort((a, b) => a.Name.CompareTo(b.Name));
            }

            // Skips the first and last tasks, the same range AddTaskMetrics uses. For example,
            // five tasks give the ids at indexes 1 to 3, and fewer than three tasks leave TaskIds
            // null.
            if (source.Tasks != null && source.Tasks.Count > 2)
            {
                TaskIds = new List<string>(source.Tasks.Count - 2);
                for (int i = 1; i < source.Tasks.Count - 1; i++)
                {
                    TaskIds.Add(source.Tasks[i].Id);
                }
            }
            if (source.Metadata.ReportTitles != null)
            {
                ReportTitles = new Dictionary<string, string>();
                foreach (KeyValuePair<string, TextTranslations> kvp in source.Metadata.ReportTitles)
                {
                    string name = kvp.Value.GetTranslatedText(langId, fallbackLangId);
                    // Titles that have no text in either language are left out, so those reports
                    // have no entry.
                    if (!Validator.IsNullOrEmpty(name, false))
                    {
                        ReportTitles[kvp.Key] = name;
                        // The title for "PPVR" is also used for "PPUVR" and "PPSVR", and the title
                        // for "PWPR" is also used for "PAWPR" and "PRWPR". If one of those keys
                        // also has its own entry, whichever is processed last wins.
                        switch (kvp.Key)
                        {
                            case "PPVR":
                                ReportTitles["PPUVR"] = name;
                                ReportTitles["PPSVR"] = name;
                                break;
                            case "PWPR":
                                ReportTitles["PAWPR"] = name;
                                ReportTitles["PRWPR"] = name;
                                break;
                        }
                    }
                }
            }
        }

        public List<IdName> SearchablePropertyNames { get; set; }

        public List<IdName> ValuesReportPropertyNames { get; set; }

        public Dictionary<string, List<IdName>> PropertyValidValues { get; set; }

        public Dictionary<string, string> ReportTitles { get; set; }

        public List<string> TaskIds { get; set; }

        public bool UseAnonymousSubmission { get; set; }
    }
}
