/*
 * Holds one tenant's settings: IDs and a secret for sign-in, login address templates, mapping and
 * field files, front-end URLs, optional assembly names and fetch settings. Most properties use
 * NullValueHandling.Ignore, so Newtonsoft leaves them out of the JSON when they are null. The
 * login getters fill in their templates on every read, and two computed flags are kept out of
 * JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.Core.Entities;

[Serializable]
public class TenantConfiguration
{
    private string _loginUri = string.Empty;
    private string _externalLoginUri = string.Empty;

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string LoginUri
    {
        // Fills {0} with TenantId on each read, so a template ending in /{0} with TenantId "abc"
        // ends in /abc; an unset or empty template reads as null. Serializing writes the filled
        // address, and loading that back stores it as the template, which then has no {0} left to
        // fill.
        get => !string.IsNullOrEmpty(_loginUri) ? string.Format(_loginUri, TenantId) : null;
        set => _loginUri = value;
    }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string ExternalLoginUri
    {
        // Same pattern as LoginUri, but the placeholder is filled with ApplicationId.
        get => !string.IsNullOrEmpty(_externalLoginUri) ? string.Format(_externalLoginUri, ApplicationId) : null;
        set => _externalLoginUri = value;
    }

    public string TenantId { get; set; }
    public string ApplicationId { get; set; }
    public string ApplicationSecret { get; set; }
    public string FieldsMappingSource { get; set; } = "fieldsmapping.aad.json";
    public List<string> PersonaFieldFiles { get; set; }
    public List<Dictionary<string, string>> ZenlatroUrls { get; set; }

    [JsonIgnore]
    public bool DoesZenlatroConfigExists => ZenlatroUrls != null && ZenlatroUrls.Count > 0;

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string FrontEndStorageConnection { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? Deleted { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string ExternalSourceAssemblyType { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string BackgroundWorkerAssemblyType { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string CustomSourceAssemblyType { get; set; }

    /// <summary>
    /// Defaults to an empty string, not null, so it is still written to JSON even with
    /// NullValueHandling.Ignore.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string CustomFilterAssemblyType { get; set; } = string.Empty;

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public FetchProperties FetchProperties { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public FetchPropertyList FetchPropertyList { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public FetchOptions FetchOptions { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string MergeToPrimaryProperty { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string MergingSourceProperty { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? ShardSize { get; set; }

    [JsonIgnore]
    public bool MergingToPrimary => !string.IsNullOrEmpty(MergeToPrimaryProperty) && !string.IsNullOrEmpty(MergingSourceProperty);
}
