/*
 * Builds the payload that describes an app release to the mobile client, from an AppConfiguration
 * and its environments. Release fields are copied as they stand, and the scope string is split
 * into an array. Each active environment becomes a small dynamic object with name, url and
 * tooltip.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Zenlatro.Portal.Common.Entities.MobileApp;

public class MobileConfiguration
{
    public string Platform { get; set; } = string.Empty;
    public string BundleId { get; set; } = string.Empty;
    public string BundleVersion { get; set; } = string.Empty;
    public DateTimeOffset ReleaseDate { get; set; }
    public string ReleaseRemarks { get; set; } = string.Empty;
    public string UserMessage { get; set; } = string.Empty;
    public List<object> Environments { get; } = [];
    /// <summary>
    /// Same default as AppConfigurationBase, split here into a one-element array.
    /// </summary>
    public string[] MsalScopes { get; set; } = "https://graph.microsoft.com/.default".Split(',');
    public string RollbarUser { get; set; } = string.Empty;
    public string RollbarToken { get; set; } = string.Empty;
    public string QueryUrl { get; set; } = "https://graph.microsoft.com/v1.0/me";
    public string DownloadUrl { get; set; } = string.Empty;

    public string LandingPage { get; set; } = string.Empty;
    public bool ForceUpdate { get; set; }

    public MobileConfiguration()
    {

    }

    public MobileConfiguration(AppConfiguration app, List<EnvironmentConfiguration> envList)
    {
        Platform = app.OS;
        BundleId = app.BundleId;
        BundleVersion = app.BundleVersion;
        ReleaseDate = app.ReleaseDate;
        ReleaseRemarks = app.ReleaseRemarks;
        UserMessage = app.UserMessage;
        QueryUrl = app.QueryUrl;
        RollbarUser = app.RollbarUser;
        RollbarToken = app.RollbarToken;
        // Splits on commas without trimming, so spaces after commas stay part of the scopes.
        MsalScopes = app.MsalScopes.Split(',');
        LandingPage = app.LandingPage;
        DownloadUrl = app.DownloadUrl;
        ForceUpdate = app.ForceUpdate;

        Environments = [];
        // Inactive environments are dropped; OrderBy sorts by SortOrder ascending and keeps list
        // order for ties.
        foreach (var env in envList.Where(a => a.IsActive).OrderBy(o => o.SortOrder).ToList())
        {
            dynamic iConfig = new ExpandoObject();
            iConfig.name = env.EnvironmentKey;
            // For example, EnvironmentKey "Prod" fills {0} with the app GUID and {1} with "prod";
            // a RedirectUri without placeholders comes back unchanged.
            iConfig.url = string.Format(env.RedirectUri, app.AppGuid, env.EnvironmentKey.ToLower());
            iConfig.tooltip = "Sign in to " + env.EnvironmentKey;
            Environments.Add(iConfig);
        }
    }
}
