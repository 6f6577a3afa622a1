/*
 * Service-account login data: an app id with a flag to use it, a login URI, a certificate string
 * and a key-value credential map.
 */
using System.Collections.Generic;

namespace Zenlatro.Common.Entities
{
    public class ServiceAccountCredential
    {
        public string AppId { get; set; }
        public string LoginUri { get; set; }
        public bool UseAppId { get; set; }
        public string Certificate { get; set; }
        public Dictionary<string, string> Credential { get; set; }
    }
}
