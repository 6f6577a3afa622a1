using System;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Implementation;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common
{
    /// <summary>
    /// Application settings, read from the appSettings section (key "zenlatro:" + name) through
    /// AppManager.AppSettingsConfigSection, or straight from the configuration file when none is set.
    /// Not static: InterChangeKeys derives from it.
    /// </summary>
    public partial class AppSettings
    {
        public const string KeyPrefix = "zenlatro:";

        private static readonly IAppSettingsConfigSection DefaultConfigSection = new NetAppSettingsConfigSection();

        /// <summary>
        /// The raw value of the setting, null when it is not set.
        /// </summary>
        public static string Get(string name)
        {
            return (AppManager.AppSettingsConfigSection ?? DefaultConfigSection).Get(KeyPrefix + name);
        }

        public static string GetString(string name, string defaultValue) => string.IsNullOrWhiteSpace(Get(name)) ? defaultValue : Get(name);

        public static int GetInt(string name, int defaultValue) => int.TryParse(Get(name), out int value) ? value : defaultValue;

        public static bool GetBool(string name, bool defaultValue) => bool.TryParse(Get(name), out bool value) ? value : defaultValue;

        public static bool IsProviderHostedAppDisabled() => GetBool(nameof(IsProviderHostedAppDisabled), false);

        /// <summary>
        /// Whether users sign in with OAuth (headless) rather than through the SharePoint add-in;
        /// one setting for every tenant.
        /// </summary>
        public static bool OAuthMode(string tenantFileName = null) => GetBool(nameof(OAuthMode), false);

        public static int ActivityStreamMaxTtlDays => GetInt(nameof(ActivityStreamMaxTtlDays), 30);

        public static int ActivityStreamDefaultTtlDays => GetInt(nameof(ActivityStreamDefaultTtlDays), 7);

        public static int ActivityStreamMaxSavedUserStreamActivities => GetInt(nameof(ActivityStreamMaxSavedUserStreamActivities), 100);

        public static int ActivityStreamCacheHours => GetInt(nameof(ActivityStreamCacheHours), 1);

        public static int SasTtlMinutes => GetInt(nameof(SasTtlMinutes), 60);

        public static string AppManagerCentralUrl => GetString(nameof(AppManagerCentralUrl), "");

        /// <summary>
        /// Folder for uploads and working files (TempUploadPath), the system temp folder's
        /// "zenlatro-uploads" folder when unset (the VM backup stages and clears "zenlatro" there).
        /// </summary>
        public static string TempUploadPath => GetString(nameof(TempUploadPath), System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zenlatro-uploads"));

        public static int MaxGroupsPerUser => GetInt(nameof(MaxGroupsPerUser), 1000);

        /// <summary>
        /// The people data key field names in the casing set by PeopleDataFieldNameCase (Mixed when unset).
        /// </summary>
        public static PeopleDataKeyFields GetPeopleDataKeyFields()
        {
            return new PeopleDataKeyFields(Enum.TryParse(Get("PeopleDataFieldNameCase"), true, out FieldNameCase casing) ? casing : FieldNameCase.Mixed);
        }

        /// <summary>Comma-separated names of the fields that vary by language (LanguageVariationFields).</summary>
        public static string[] LanguageVariationFields => GetString(nameof(LanguageVariationFields), "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>RSA key size in bits used to read the licence key.</summary>
        public static int DwKeySize => GetInt(nameof(DwKeySize), 2048);

        /// <summary>Comma-separated titles of the lists that live on the central site, not on the current one.</summary>
        public static string[] CentralSiteLists => GetString(nameof(CentralSiteLists), "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        public static string ProductVersion => GetString(nameof(ProductVersion), "");

        public static string FileVersion => GetString(nameof(FileVersion), "");

        public static string StaticOriginPath => GetString(nameof(StaticOriginPath), "");

        /// <summary>Minutes that short-lived cache entries are kept.</summary>
        public static int ShortIntervalForCache => GetInt(nameof(ShortIntervalForCache), 5);

        public static bool ForceSitesAsModern => GetBool(nameof(ForceSitesAsModern), false);

        public static partial class OAuth
        {
            /// <summary>
            /// Now (UTC) plus the safety margin (OAuth:TokenSafeMinutes, 5 by default): a token
            /// expiring before this is treated as expired so it is refreshed in time.
            /// </summary>
            /// <summary>Cookie key of the SharePoint site URL.</summary>
            public const string SiteUrl = "SiteUrl";

            public static DateTime TokenSafeInterval() => DateTime.UtcNow.AddMinutes(GetInt("OAuth:TokenSafeMinutes", 5));
        }
    }
}
