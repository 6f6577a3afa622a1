using Newtonsoft.Json.Linq;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;

/// <summary>
/// Takes the service's own message out of an error text that carries its JSON response body, for
/// the status written on a document.
/// </summary>
public static class ErrorExtractor
{
    /// <summary>
    /// The first "message" of the JSON body found in the text ({"error":{"message":...}} or
    /// {"message":...}); the whole text when there is none.
    /// </summary>
    public static ExtractedError ExtractFromResponse(string response)
    {
        var start = response?.IndexOf('{') ?? -1;
        var end = response?.LastIndexOf('}') ?? -1;
        if (start >= 0 && end > start)
        {
            try
            {
                var body = JObject.Parse(response.Substring(start, end - start + 1));
                var message = (string)(body.SelectToken("error.message") ?? body.SelectToken("message"));
                if (!string.IsNullOrEmpty(message))
                {
                    return new ExtractedError(message);
                }
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
            }
        }
        return new ExtractedError(response ?? string.Empty);
    }
}

public record ExtractedError(string Message);
