/*
 * Nested preference shapes: settings hold preference entries, each entry is a name with key-value
 * pairs, and each pair can carry moment, date-picker and display format strings.
 */
namespace Zenlatro.Interchange.Core.Entities
{
    public class UserPreferenceSettings
    {
        public UserPreference[] UserPreferences { get; set; }
    }

    public class UserPreference
    {
        public string Name { get; set; }
        /// <summary>
        /// Arrays start null until assigned.
        /// </summary>
        public Values[] Values { get; set; }
    }

    public class Values
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public Formats Formats { get; set; }
    }

    public class Formats
    {
        public string MomentFormat { get; set; }
        public string DatePickerFormat { get; set; }
        public string DisplayFormat { get; set; }
    }
}
