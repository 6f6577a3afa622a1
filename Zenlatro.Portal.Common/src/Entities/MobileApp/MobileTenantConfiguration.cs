/*
 * Tenant settings sent to the mobile app, copied from a TenantConfiguration plus the user's UPN.
 * The snake_case names are the payload's field names. The constructor also derives a device token
 * by hashing the app host's host name, the tenant id and the current date, so the token changes
 * each day.
 */
using System;
using Zenlatro.Portal.Common.Utilities;

namespace Zenlatro.Portal.Common.Entities.MobileApp;

public class MobileTenantConfiguration
{
    #region Properties

    public string upn { get; set; } = string.Empty;

    /// <summary>
    /// Gets the name of the application manager.
    /// </summary>
    /// <value>The name of the application manager.</value>
    public string app_manager
    {
        get
        {
            // Parses app_host as an absolute URI and keeps only the host, dropping scheme, port
            // and path.
            return new Uri(app_host).Host;
        }
    }

    public string app_host { get; set; } = string.Empty;

    public string headless_host { get; set; } = string.Empty;

    public bool mam { get; set; }
    public string signout_url { get; set; } = string.Empty;

    public string tenant_id { get; set; } = string.Empty;

    public string authorization_user_agent { get; set; } = string.Empty;

    public string external_links { get; set; } = string.Empty;

    public string device_token_uri { get; set; } = string.Empty;

    public string client_id { get; set; } = string.Empty;

    public string sharepoint_resource { get; set; } = string.Empty;

    public bool enable_file_logging { get; set; }

    public string external_links_in_browser { get; set; }

    public bool disable_msal { get; set; }

    public bool broker_redirect_uri_registered { get; set; }

    public string device_auth_token { get; set; }

    public int min_required_elapsed_minutes { get; set; }

    public int url_click_elapsed_minutes { get; set; }

    public int debounce_interval_in_seconds { get; set; }

    public string custom_agent { get; set; } = string.Empty;

    /// <summary>
    /// Supported Provider () Currently Supporting Only Firebase")
    /// </summary>
    public string notification_provider { get; set; } = "FIREBASE";

    /// <summary>
    /// Notification Project ID Or User Channel
    /// </summary>
    public string notification_provider_id { get; set; } = string.Empty;

    #endregion

    #region Constructor

    public MobileTenantConfiguration(TenantConfiguration tenant, string upn)
    {
        // Assigned first because app_manager, used below for device_auth_token, reads it.
        app_host = tenant.AppHost;
        headless_host = tenant.HeadlessHost;
        signout_url = tenant.SignoutUrl;
        tenant_id = tenant.TenantId;
        mam = tenant.MAM;
        enable_file_logging = tenant.EnableFileLogging;
        min_required_elapsed_minutes = tenant.MinRequiredElapsedMinutes;
        url_click_elapsed_minutes = tenant.UrlClickElapsedMinutes;
        debounce_interval_in_seconds = tenant.DebounceIntervalInSeconds;
        external_links_in_browser = tenant.ExternalLinksInBrowser;
        disable_msal = tenant.DisableMSAL;
        broker_redirect_uri_registered = tenant.BrokerRetirectUriRegistered;
        authorization_user_agent = tenant.AuthorizationUserAgent;
        external_links = tenant.ExternalLinks;
        device_token_uri = tenant.DeviceTokenUri;
        client_id = tenant.ClientId;
        sharepoint_resource = tenant.SharePointResource;
        // The hashed input is host:tenantId:MM-dd-yyyy in local time, so a different day gives a
        // different string to hash.
        device_auth_token = Utility.HashPasscode($"{app_manager}:{tenant.TenantId}:{DateTimeOffset.Now.ToString("MM-dd-yyyy")}");
        custom_agent = tenant.CustomAgent;
        // Upper-cased invariantly, matching the case of the FIREBASE default.
        notification_provider = tenant.PushNotificationServiceProvider.ToUpperInvariant();
        notification_provider_id = tenant.PushNotificationServiceProviderId;
        // Needs this. because the parameter shares the property's name.
        this.upn = upn;
    }



    #endregion
}
