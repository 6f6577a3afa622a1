namespace Zenlatro.Portal.Common.Entities;

/// <summary>
/// Result a container deployment posts back for a BYOC request.
/// </summary>
public class ByocResultRequest
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string PublicIPAddress { get; set; }
    public string PrivateIPAddress { get; set; }
    public string Path { get; set; }
}
