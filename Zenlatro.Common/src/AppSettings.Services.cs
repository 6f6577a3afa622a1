using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Enums.Interchange.Core;
using Zenlatro.Common.Utilities;

namespace Zenlatro.Common
{
    /// <summary>
    /// The settings the Interchange services (006/007) read.
    /// </summary>
    public partial class AppSettings
    {
        /// <summary>A comma-separated setting as its trimmed, non-empty entries.</summary>
        private static List<string> SplitSetting(string name, string defaultValue = "") =>
            GetString(name, defaultValue).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        public static int ActionMaxRetry => GetInt(nameof(ActionMaxRetry), 3);
        /// <summary>Milliseconds between retries of a SharePoint call.</summary>
        public static int ActionRetryDelay => GetInt(nameof(ActionRetryDelay), 500);
        /// <summary>Logins a user may hold at once; 0 for no limit.</summary>
        public static int AllowedLogins => GetInt(nameof(AllowedLogins), 0);
        public static int DwpCookieDuration => GetInt(nameof(DwpCookieDuration), 0);
        public static int MaxListOnParallelLoad => GetInt(nameof(MaxListOnParallelLoad), 10);
        public static int MaxThreadConcurrency => GetInt(nameof(MaxThreadConcurrency), 10);
        public static int QueueItemVisibilityTimeoutInMin => GetInt(nameof(QueueItemVisibilityTimeoutInMin), 5);

        public static string AppInsightApiKey => GetString(nameof(AppInsightApiKey), "");
        public static string AppInsightAppId => GetString(nameof(AppInsightAppId), "");
        public static string AppInsightsUrl => GetString(nameof(AppInsightsUrl), "");
        public static string FuncAppInsightApiKey => GetString(nameof(FuncAppInsightApiKey), "");
        public static string FuncAppInsightAppId => GetString(nameof(FuncAppInsightAppId), "");
        public static string InstrumentationKey => GetString(nameof(InstrumentationKey), "");
        public static string AppOrderListName => GetString(nameof(AppOrderListName), "AppOrder");
        public static string ApprovalWorkflowList => GetString(nameof(ApprovalWorkflowList), "ApprovalWorkflow");
        public static string CommentsListName => GetString(nameof(CommentsListName), "Comments");
        public static string XliffList => GetString(nameof(XliffList), "Xliff");
        /// <summary>JSON list of the assets provisioned with a site.</summary>
        public static string AssetProvisioning => GetString(nameof(AssetProvisioning), "[]");
        public static string AzureSearchExcludeFieldsFromSearch => GetString(nameof(AzureSearchExcludeFieldsFromSearch), "");
        /// <summary>Format string taking the service name and the index name.</summary>
        public static string AzureSearchIndexInfoUri => GetString(nameof(AzureSearchIndexInfoUri), "");
        public static string AzureSearchServiceApiKey => GetString(nameof(AzureSearchServiceApiKey), "");
        public static string AzureSearchServiceName => GetString(nameof(AzureSearchServiceName), "");
        public static string AzureSearchServiceUri => GetString(nameof(AzureSearchServiceUri), "");
        public static string BackgroundPassword => GetString(nameof(BackgroundPassword), "");
        /// <summary>"protecteddata" when BackgroundPassword holds the password, else it comes from Key Vault.</summary>
        public static string BackgroundPasswordMode => GetString(nameof(BackgroundPasswordMode), "");
        public static string ConfigurationSiteUrl => GetString(nameof(ConfigurationSiteUrl), "");
        public static string CryptoKeyVaultKeyUri => GetString(nameof(CryptoKeyVaultKeyUri), "");
        public static string CryptoKeyVaultSecretUri => GetString(nameof(CryptoKeyVaultSecretUri), "");
        public static string KeyVaultSecretUri => GetString(nameof(KeyVaultSecretUri), "");
        public static string PeopleDataEntityPrefix => GetString(nameof(PeopleDataEntityPrefix), "");
        public static string PrefixKey => GetString(nameof(PrefixKey), "");
        public static string RemoteStorageConnection => GetString(nameof(RemoteStorageConnection), "");
        public static string SettingsBlobContainerName => GetString(nameof(SettingsBlobContainerName), "aksettings");
        public static string SpContextUserAgentInformation => GetString(nameof(SpContextUserAgentInformation), "");
        public static string SpProviderHostedAddInTitle => GetString(nameof(SpProviderHostedAddInTitle), "");
        /// <summary>The cookie key holding the current sub-site URL.</summary>
        public static string SubSiteUrl => GetString(nameof(SubSiteUrl), "SubSiteUrl");
        public static string UnSecuredSecretKey => GetString(nameof(UnSecuredSecretKey), "");
        public static string UserTokenEntityName => GetString(nameof(UserTokenEntityName), "UserTokens");
        /// <summary>The list holding the Zenlatro ids configuration.</summary>
        public static string ZenlatroIdsConfig => GetString(nameof(ZenlatroIdsConfig), "ZenlatroIdsConfig");

        public static bool CookieHttpOnlySecureEnabled => GetBool(nameof(CookieHttpOnlySecureEnabled), true);
        public static bool CustomCertificateValidation => GetBool(nameof(CustomCertificateValidation), false);
        public static bool DisableWidgetStore => GetBool(nameof(DisableWidgetStore), false);
        public static bool EncryptAllTokens => GetBool(nameof(EncryptAllTokens), false);
        public static bool IsAtRestKeyEncryptionEnabled => GetBool(nameof(IsAtRestKeyEncryptionEnabled), false);
        public static bool IsAzureSearchEnabled => GetBool(nameof(IsAzureSearchEnabled), false);
        public static bool IsClientSecretEncryptionEnabled => GetBool(nameof(IsClientSecretEncryptionEnabled), false);
        public static bool OverrideSubsites => GetBool(nameof(OverrideSubsites), false);
        public static bool PublishPostUpdateEvents => GetBool(nameof(PublishPostUpdateEvents), false);
        public static bool UseHostAsSpRedirectUri => GetBool(nameof(UseHostAsSpRedirectUri), false);

        public static List<string> CentralManagementAppsFilter => SplitSetting(nameof(CentralManagementAppsFilter));
        public static List<string> DeliveryManagementAppsFilter => SplitSetting(nameof(DeliveryManagementAppsFilter));
        public static List<string> DepartmentManagementAppsFilter => SplitSetting(nameof(DepartmentManagementAppsFilter));
        public static List<string> DeliverySiteLists => SplitSetting(nameof(DeliverySiteLists));
        public static List<string> ExcludeFieldsFromAutoTranslate => SplitSetting(nameof(ExcludeFieldsFromAutoTranslate));
        public static List<string> GlobalTermObjects => SplitSetting(nameof(GlobalTermObjects));
        /// <summary>File extensions (with the dot, lowercase) whose content is checked against their MIME type.</summary>
        public static List<string> IncludeFileExtToMIMEChecks => SplitSetting(nameof(IncludeFileExtToMIMEChecks));
        /// <summary>Internal names of fields never shown.</summary>
        public static List<string> InvalidFieldIds => SplitSetting(nameof(InvalidFieldIds));
        /// <summary>Path parts cut from a blob path before it is used.</summary>
        public static List<string> PathToBeReplaced => SplitSetting(nameof(PathToBeReplaced));
        public static List<string> RequiredListsOnSubsites => SplitSetting(nameof(RequiredListsOnSubsites));
        public static List<string> RootSiteObjects => SplitSetting(nameof(RootSiteObjects));

        /// <summary>The pooled service accounts (JSON of ServiceAccountCredential; Credential maps login to password).</summary>
        public static ServiceAccountCredential ServiceAccountPool
        {
            get
            {
                var pool = JsonConvert.DeserializeObject<ServiceAccountCredential>(GetString(nameof(ServiceAccountPool), "{}")) ?? new ServiceAccountCredential();
                pool.Credential = pool.Credential ?? new Dictionary<string, string>();
                return pool;
            }
        }

        /// <summary>"OAuth" in OAuth mode, else the AuthMode setting (NTLM, S2S, PING, ADFS, IDP, AAD, Credentials).</summary>
        public static string GetAuthMode(string tenantFileName = null) => OAuthMode(tenantFileName) ? "OAuth" : GetString("AuthMode", "AAD");

        /// <summary>The account background work runs as: "domain\user", or "OAuth:Background".</summary>
        public static string GetBackgroundUser() => GetString("BackgroundUser", "");

        public static string GetDistributionQueueName() => GetString("DistributionQueueName", "");

        public static bool GetEnableMIMECheck() => GetBool("EnableMIMECheck", false);

        /// <summary>Comma-separated URLs of the site collections that process forms.</summary>
        public static string GetFormsProcessingSiteCollection() => GetString("FormsProcessingSiteCollection", "");

        public static PeopleDataEntity GetPeopleDataEntity() => new PeopleDataEntity(PeopleDataEntityPrefix);

        public static PeopleDataEntity GetSearchIndexEntity() => new PeopleDataEntity(GetString("SearchIndexPrefix", ""));

        public static RxssInputValidation GetRxssInputValidationMode() =>
            Enum.TryParse(Get("RxssInputValidationMode"), true, out RxssInputValidation mode) ? mode : RxssInputValidation.None;

        /// <summary>The tenant file's name: the TenantFileName setting, else the request's host.</summary>
        public static string GetTenantFileName() => GetString("TenantFileName", null) ?? AppManager.HttpUtility?.Domain ?? "default";

        /// <summary>
        /// The tenant's sign-in settings from "&lt;tenant file name&gt;.json" in the upload folder. A
        /// missing file gives null, or with createIfNotExists a new default written there.
        /// </summary>
        public static TenantAuthConfig GetTenantConfig(string tenantFileName = null, bool createIfNotExists = true)
        {
            var path = CommonUtility.CombinePathWithTempUploadPath((tenantFileName ?? GetTenantFileName()) + ".json", true);
            var text = AppManager.FileService.Exists(path) ? AppManager.FileService.ReadAllText(path) : null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                return JsonConvert.DeserializeObject<TenantAuthConfig>(text);
            }
            if (!createIfNotExists)
            {
                return null;
            }
            var config = new TenantAuthConfig();
            Validate(config);
            AppManager.FileService.WriteAllText(JsonConvert.SerializeObject(config), path);
            return config;
        }

        public static string GetTenantId(string tenantFileName = null) => GetTenantConfig(tenantFileName)?.TenantId;

        /// <summary>
        /// Fills what a tenant's settings leave empty: the sign-in endpoints below the login host
        /// (MicrosoftLoginOnlineUri) and the empty collections.
        /// </summary>
        public static void Validate(TenantAuthConfig config)
        {
            config.ClaimsMapping = config.ClaimsMapping ?? new Dictionary<string, string>();
            config.CentralOrStandaloneSiteIds = config.CentralOrStandaloneSiteIds ?? new List<string>();
            config.SharePointUri = (config.SharePointUri ?? "").TrimEnd('/');
            if (string.IsNullOrEmpty(config.TenantId)) return;
            var login = (string.IsNullOrEmpty(config.MicrosoftLoginOnlineUri) ? GetString("MicrosoftLoginOnlineUri", "https://login.microsoftonline.com") : config.MicrosoftLoginOnlineUri).TrimEnd('/');
            if (string.IsNullOrEmpty(config.AuthorizeUri)) config.AuthorizeUri = login + "/" + config.TenantId + "/oauth2/authorize";
            if (string.IsNullOrEmpty(config.TokenUri)) config.TokenUri = login + "/" + config.TenantId + "/oauth2/token";
        }

        public static partial class ActivityStream
        {
            public static string HostedAzureStorageConnectionString => GetString("ActivityStream:HostedAzureStorageConnectionString", "");
            public static string HostedBlobContainer => GetString("ActivityStream:HostedBlobContainer", "");
        }

        /// <summary>
        /// The Cosmos DB account of the Interchange repositories: a connection string, or an endpoint
        /// with its key; the database; the connection mode, "Direct" (the SDK's default) or "Gateway".
        /// </summary>
        public static partial class CosmosDb
        {
            public static string ConnectionString => GetString("CosmosDb:ConnectionString", "");
            public static string EndpointUrl => GetString("CosmosDb:EndpointUrl", "");
            public static string AuthKey => GetString("CosmosDb:AuthKey", "");
            public static string DatabaseName => GetString("CosmosDb:DatabaseName", "zenlatro");
            public static string ConnectionMode => GetString("CosmosDb:ConnectionMode", "Direct");
            /// <summary>Only the endpoint given, not the regional endpoints the account names.</summary>
            public static bool LimitToEndpoint => GetBool("CosmosDb:LimitToEndpoint", false);
        }

        public static partial class Caching
        {
            /// <summary>Seconds static files stay cached.</summary>
            public static int CacheStaticFilesInterval => GetInt("Caching:CacheStaticFilesInterval", 3600);
        }

        public static partial class Translator
        {
            public static TimeSpan TokenCacheDuration => TimeSpan.FromMinutes(GetInt("Translator:TokenCacheMinutes", 8));
            public static string TranslatorServiceDetectUri => GetString("Translator:TranslatorServiceDetectUri", "");
            public static string TranslatorServiceTokenUrl => GetString("Translator:TranslatorServiceTokenUrl", "");
            public static string TranslatorServiceTranslateUri => GetString("Translator:TranslatorServiceTranslateUri", "");
        }

        public static partial class OAuth
        {
            // Cookie keys of the signed-in user.
            public const string UserId = "UserId";
            public const string SessionId = "SessionId";
            public const string TenantKey = "TenantId";
            public const string Authorized = "Authorized";

            public static int TokenRetentionPeriodInHours => GetInt("OAuth:TokenRetentionPeriodInHours", 24);

            /// <summary>The cache key of a user's tokens in one session.</summary>
            public static string GetKey(string userId, string sessionId) => KeyPrefix + "oauth:" + userId + ":" + sessionId;

            public static string GetTenantConfigCacheKey(string tenantFileName) => KeyPrefix + "tenantconfig:" + tenantFileName;
        }
    }
}
