namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// Authenticated REST calls to Azure management or Microsoft Graph; InitializeAccessToken must
/// complete first.
/// </summary>
public interface IMicrosoftManager
{
    Task InitializeAccessToken();

    Task<HttpResponseMessage> GetAsync(string Uri);

    Task<HttpResponseMessage> PutAsync(string Uri, string Content);

    Task<HttpResponseMessage> PostAync(string Uri, string Content);

    Task<HttpResponseMessage> PatchAsync(string Uri, string Content);
}
