using System;

namespace Zenlatro.Interchange.Services.OAuth2
{
    /// <summary>
    /// A token grant: the raw token endpoint response, its bearer access token and its expiry.
    /// </summary>
    public class TokenResponse
    {
        public string Token { get; set; }
        public string Bearer { get; set; }
        public DateTime ExpireAt { get; set; }
    }
}
