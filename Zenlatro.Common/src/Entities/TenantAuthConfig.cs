using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zenlatro.Common.Utilities;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Per-tenant sign-in, resource, mail, tracking and translator settings; only SharePointUri,
    /// SmtpUseXOAuth2 and XOAuth2 are initialized by the constructor, so most string properties
    /// start as null.
    /// </summary>
    [Serializable]
    public class TenantAuthConfig : ICloneable
    {
        private int _maxSession = 1440; //Default: 24 hours
        /// <summary>
        /// Constructor initialize the necessary fields
        /// </summary>
        public TenantAuthConfig()
        {
            SharePointUri = string.Empty;
            SmtpUseXOAuth2 = false;
            XOAuth2 = new XOAuth2Config();
        }

        /// <summary>
        /// Gets or sets Tenant ID from Azure active directory
        /// </summary>
        public string TenantId { get; set; }
        /// <summary>
        /// Gets or sets the Redirect URI from Azure active directory.
        /// </summary>
        public string RedirectUri { get; set; }
        /// <summary>
        /// Gets or sets the application id from Azure active directory.
        /// </summary>
        public string ClientId { get; set; }
        /// <summary>
        /// Gets or sets the client secret value from Azure active directory.
        /// </summary>
        public string ClientSecret { get; set; }

        public DateTime? ClientSecretExpiry { get; set; }

        public bool DisplayContentApps { get; set; } = true;
        /// <summary>
        /// Gets or sets the authorize URI value from Azure active directory.
        /// </summary>
        public string AuthorizeUri { get; set; }
        /// <summary>
        /// Gets or sets the token URI value.
        /// </summary>
        public string TokenUri { get; set; }
        /// <summary>
        /// Gets or sets the profile URI value from Azure active directory.
        /// </summary>
        public string ProfileUri { get; set; }

        public string CicdApplicationIdUri { get; set; } = "";

        public string ApiAccessApplicationIdUri { get; set; } = "";
        /// <summary>
        /// Gets or sets the graph URI.
        /// </summary>
        public string GraphUri { get; set; }
        /// <summary>
        /// Gets or sets the scopes.
        /// </summary>
        public string Scope { get; set; }
        /// <summary>
        /// Gets or sets the management resource URI.
        /// </summary>
        public string ManagementResourceUri { get; set; }
        /// <summary>
        /// Gets or sets the Microsoft login online URI.
        /// </summary>
        public string MicrosoftLoginOnlineUri { get; set; }
        
        /// <summary>
        /// Gets or sets the grant type.
        /// </summary>
        public string GrantType { get; set; }
        /// <summary>
        /// Gets or sets the claims mapping.
        /// </summary>
        public Dictionary<string, string> ClaimsMapping {get; set; }
        
        /// <summary>
        /// Gets or sets the shard count.
        /// </summary>
        public int ShardSize { get; set; } = 1;

        /// <summary>
        /// Gets or sets the SharePoint Uri.
        /// </summary>
        public string SharePointUri { get; set; }
        /// <summary>
        /// Gets or sets the Headless Uri.
        /// </summary>
        public string HeadlessUri { get; set; }
        /// <summary>
        /// Gets or sets the service accounts.
        /// </summary>
        public string ServiceAccounts { get; set; }
        /// <summary>
        /// Gets or sets the requested token use.
        /// </summary>
        public string RequestedTokenUse { get; set; }
        
        /// <summary>
        /// Gets or sets the SharePoint AADAppAppId.
        /// </summary>
        public string SharePointAppId { get; set; }
        /// <summary>
        /// Gets or sets the SharePoint AADAppSecret.
        /// </summary>
        public string SharePointAppSecret { get; set; }
        /// <summary>
        /// Gets or sets the SharePoint Secondary AADAppSecret.
        /// </summary>
        public string SharePointSecondaryAppSecret { get; set; }
        /// <summary>
        /// Gets or sets the SharePoint AADAppOnlyAppId.
        /// </summary>
        public string SharePointAppOnlyAppId { get; set; }
        /// <summary>
        /// Gets or sets the SharePoint AADAppOnlyAppSecret.
        /// </summary>
        public string SharePointAppOnlyAppSecret { get; set; }
        /// <summary>
        /// Gets or sets the SharePoint ProductLicenses.
        /// </summary>
        [DisplayName("SharePoint Product Licenses")]
        public string SharePointProductLicenses { get; set; }
        /// <summary>
        /// Gets or sets the Background Processor Key.
        /// </summary>
        public string BackgroundProcessorKey { get; set; }
        /// <summary>
        /// Gets or sets the Feature Definitions Configuration Key.
        /// </summary>
        public string FeatureDefinitionsKey { get; set; }
        /// <summary>
        /// Gets or sets the central or standalone site Ids.
        /// </summary>
        public List<string> CentralOrStandaloneSiteIds { get; set; }

        public int DefaultLanguageId { get; set; }


        /// <summary>
        /// Gets or sets the URI value from Azure OIDC metadata.
        /// </summary>
        public string OIDCMetadataUri { get; set; }
        
        /// <summary>
        /// Gets or sets the URI value from Azure Exchange Server.
        /// </summary>
        public string OutlookUri { get; set; }

        /// <summary>
        /// XOAuth2 Enabled for SMTP
        /// </summary>
        public bool SmtpUseXOAuth2 { get; set; }

        /// <summary>
        /// XOAuth2 Config
        /// </summary>
        public XOAuth2Config XOAuth2 { get; set; }
        
        /// <summary>
        /// Gets or sets the Frontend Template Url Prefix.
        /// </summary>
        [DisplayName("TemplateUrlPrefix (not required if you are using KeyVault Uri for FrontEnd Settings)")]
        public string FrontEndTemplateUrlPrefix { get; set; }
        /// <summary>
        /// Gets or sets the Frontend Storage Connection String OR KeyVault Uri.
        /// </summary>
        [DisplayName("KeyVault Uri OR Storage Connection String")]
        public string FrontEndStorageConnectionOrKeyVaultUri { get; set; }
        
        /// <summary>
        /// True only when the value parses as an absolute URI; a storage connection string does
        /// not, which is how the two meanings of this setting are told apart.
        /// </summary>
        [JsonIgnore]
        public bool IsFrontEndKeyVaultUriAvailable => Uri.TryCreate(FrontEndStorageConnectionOrKeyVaultUri, UriKind.Absolute, out _);
        
        /// <summary>
        /// App Manager App URL
        /// </summary>
        [JsonIgnore]
        public string AppMgrUrl => !string.IsNullOrEmpty(RedirectUri) ? CommonUtility.GetSafeHostUri(new Uri(RedirectUri)) : "";
        /// <summary>
        /// new Uri throws on a non-empty value that is not an absolute URI, so a bad GraphUri makes
        /// this getter throw rather than return empty; the same holds for the other derived
        /// resource ids.
        /// </summary>
        [JsonIgnore]
        public string GraphResourceId => !string.IsNullOrEmpty(GraphUri) ? CommonUtility.GetSafeHostUri(new Uri(GraphUri)) : "";

        /// <summary>
        /// SharePoint uri to get access to sites that the site admin may have restricted
        /// </summary>
        [JsonIgnore]
        public string SharePointResourceId => !string.IsNullOrEmpty(SharePointUri) ? CommonUtility.GetSafeHostUri(new Uri(SharePointUri)) : "";

        /// <summary>
        /// Outlook Uri
        /// </summary>
        [JsonIgnore]
        public string OutlookResourceId => !string.IsNullOrEmpty(OutlookUri) ? CommonUtility.GetSafeHostUri(new Uri(OutlookUri)) : "https://outlook.office.com";

        /// <summary>
        /// With no OIDCMetadataUri the tenant's public v2.0 metadata address is built from
        /// TenantId; an empty TenantId yields a malformed path.
        /// </summary>
        [JsonIgnore]
        public string OpenIdConnectMetadataUri => !string.IsNullOrEmpty(OIDCMetadataUri) ? new Uri(OIDCMetadataUri).AbsoluteUri : "https://login.microsoftonline.com/" + TenantId + "/v2.0/.well-known/openid-configuration";

        /// <summary>
        /// Gets or sets the ClientAssertionCertificate.
        /// </summary>
        public string ClientAssertionCertificate { get; set; }
        /// <summary>
        /// Gets or sets The password for the cert referenced by ClientAssertionCertificate.
        /// </summary>
        public string ClientAssertionCertificatePassword { get; set; }
        
        /// <summary>
        /// Gets or sets the Smtp Host.
        /// </summary>
        public string SmtpHost { get; set; }
        /// <summary>
        /// Gets or sets the Smtp User.
        /// </summary>
        public string SmtpUser { get; set; }
        /// <summary>
        /// Gets or sets the Smtp Password.
        /// </summary>
        public string SmtpPassword { get; set; }
        /// <summary>
        /// Gets or sets the Smtp Port.
        /// </summary>
        public int SmtpPort { get; set; }
        /// <summary>
        /// Gets or sets the Smtp Use Ssl.
        /// </summary>
        public bool SmtpUseSsl { get; set; }
        /// <summary>
        /// Gets or sets the Smtp Email From.
        /// </summary>
        public string SmtpEmailFrom { get; set; }
        /// <summary>
        /// The delimiter that will split the emailfrom content
        /// </summary>
        public static readonly string [] SmtpEmailFromDelimiter = ["||"];
        /// <summary>
        /// Gets or sets the System email notification.
        /// </summary>
        public string SystemEmailNotification { get; set; }

        /// <summary>
        /// Read-only and excluded from nothing, so it is serialized with the constant value even
        /// though it cannot be set back.
        /// </summary>
        public string SmtpClient{ get => "MimeKit";}
        
        [JsonIgnore]
        public string SmtpOAuthClientId => !string.IsNullOrEmpty(XOAuth2?.ClientId) ? XOAuth2.ClientId : ClientId; //fallback to clientId for backward compatibility
        
        [JsonIgnore]
        public string SmtpOAuthClientSecret => !string.IsNullOrEmpty(XOAuth2?.ClientSecret) ? XOAuth2.ClientSecret : ClientSecret; //fallback to ClientSecret for backward compatibility
        #region TrackingConfig
            //For Legacy Hosted Apps
            public string AppInsightName { get; set; }

            //For Newer SPA Apps
            public string TrackingInstrumentationKey { get; set; }
            public string TrackingAppId { get; set; }
            public string TrackingApiKey { get; set; }
        #endregion TrackingConfig

        #region TranslatorConfig
            public string LanguageServiceName { get; set; }
            public string LanguageServiceApiKey { get; set; }
            /// <summary>
            /// Custom Machine Translator Type
            /// </summary>
            [DisplayName("Custom Machine Translator Type")]
            public string MachineTranslatorType { get; set; }
        #endregion TranslatorConfig

        /// <summary>
        /// Gets or sets the Hosted App HostName Override.
        /// </summary>
        [DisplayName("Hosted App HostName Override")]
        public string HostedAppHostNameOverride { get; set; }

        /// <summary>
        /// Gets or sets the max session timeout value.
        /// </summary>
        public int MaxSessionTimeout
        {
            //Default: 24 hours
            get => _maxSession;
            // Zero or negative values fall back to 1440 minutes (24 hours), so the timeout is
            // never non-positive.
            set => _maxSession = (value <= 0) ? 1440 : value;
        }

        /// <summary>
        /// Hide Environment Health link if no one is authorized to see it.
        /// </summary>
        public bool HideHealthData { get; set; }

        /// <summary>
        /// Get Shard Size is > 1
        /// </summary>
        /// <returns></returns>
        public int GetTenantShardSize(int globalCount)
        {
            // Returns the larger of the tenant's ShardSize and the global count; with ShardSize 1
            // and globalCount 4 the result is 4, so a tenant can raise but never lower the global
            // value.
            return ShardSize >= globalCount ? ShardSize : globalCount;
        }

        /// <summary>
        /// Shallow copy: XOAuth2, ClaimsMapping and the site id list stay shared with the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
