/*
 * Extends AppTypeResponse with user settings and list details, and gives each of these fields a
 * non-null default.
 */
using Zenlatro.Interchange.Core.Enums;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities
{
    public class ContentAppTypeResponse : AppTypeResponse
    {
        /// <summary>
        /// These assignments run after base(), so they take precedence over any values it gives
        /// AppType, Enabled and AdminGroup; strings start empty and the settings list starts empty.
        /// </summary>
        public ContentAppTypeResponse() : base()
        {
            AppType = AppCategory.Default;
            Enabled = false;
            UserSettings = new List<CustomSettingsField>();
            ListName = string.Empty;
            AdminGroup = string.Empty;
            SharepointURL = string.Empty;
            ListId = string.Empty;
        }
        public List<CustomSettingsField> UserSettings { get; set; }
        public string ListName { get; set; }
        public string SharepointURL { get; set; }
        public string ListId { get; set; }
    }
}
