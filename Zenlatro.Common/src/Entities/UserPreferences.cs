/*
 * Holds one user's string preferences for a tenant and site, with helpers that read a value with a
 * default and write a value, creating the dictionary if it is null. Validate checks only the three
 * keys, not the preferences.
 */
using System;
using System.Collections.Generic;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    public class UserPreferences : IUserPreferences, IValidatable
    {
        public Dictionary<String, String> Preferences { get; set; } = new Dictionary<string, string>();

        // Needed for deserialize...
        [JsonConstructor]
        public UserPreferences() { }

        public UserPreferences(IUserPreferences prefs)
        {
            TenantId = prefs.TenantId;
            SiteId = prefs.SiteId;
            UserId = prefs.UserId;
            // Copies the dictionary so the two objects do not share it; the copy uses the default
            // case-sensitive key comparison, and a null source dictionary makes the constructor
            // throw.
            Preferences = new Dictionary<string, string>(prefs.Preferences);
        }

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public string UserId { get; set; }

        #region Validation
        /// <summary>
        /// Validates the data usually before persisting.
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public ValidationResponse Validate(String prefix = "")
        {
            ValidationResponse response = new ValidationResponse();

            response.CheckRequired("TenantId", TenantId);
            response.CheckRequired("SiteId", SiteId);
            response.CheckRequired("UserId", UserId);

            return response;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns specified preference value or defaultValue if one doesn't exist.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public string GetPreference(String name, String defaultValue = null)
        {
            Validator.AssertNotEmpty("name", name);

            // A missing name and a null Preferences both give defaultValue; a stored value is
            // passed through Validator.Nvl with defaultValue.
            return Preferences != null && Preferences.ContainsKey(name) ? Validator.Nvl(Preferences[name], defaultValue) : defaultValue;
        }

        /// <summary>
        /// Sets preference value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void SetPreference(String name, String value)
        {
            Validator.AssertNotEmpty("name", name);

            if (Preferences == null)
            {
                // Preferences has a public setter and can be set to null.
                Preferences = new Dictionary<string, string>();
            }

            // Adds a new name or overwrites an existing one; a null value is stored as is.
            Preferences[name] = value;
        }

        #endregion
    }
}
