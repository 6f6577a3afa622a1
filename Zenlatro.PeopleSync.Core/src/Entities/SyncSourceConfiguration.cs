/*
 * Holds the Graph resource URI and API version for the source; each getter falls back to the
 * Constants value when its field is null or empty, so setting "" restores the default.
 */
using System;

namespace Zenlatro.PeopleSync.Core.Entities;

[Serializable]
public class SyncSourceConfiguration
{
    private string _apiVersion = string.Empty;

    public string MicrosoftGraphResourceUri
    {
        get => !string.IsNullOrEmpty(_microsoftGraphResourceUri) ? _microsoftGraphResourceUri : Core.Constants.MicrosoftGraphResourceUri;
        set => _microsoftGraphResourceUri = value;
    }

    private string _microsoftGraphResourceUri = string.Empty;

    public string ApiVersion
    {
        get => !string.IsNullOrEmpty(_apiVersion) ? _apiVersion : Constants.ApiVersion;
        set => _apiVersion = value;
    }
}
