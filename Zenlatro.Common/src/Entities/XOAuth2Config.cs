/*
 * Holds client credentials and an id token; the Display names label ClientId and ClientSecret as
 * SmtpClientId and SmtpClientSecret.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    [Serializable]
    public class XOAuth2Config
    {
        [Display(Name = "SmtpClientId")]
        public String ClientId { get; set; }

        [Display(Name = "SmtpClientSecret")]
        public String ClientSecret { get; set; }

        public string IdToken { get; set; }

        // Needed for deserialize...
        
        [JsonConstructor]
        public XOAuth2Config() { }
    }
}
