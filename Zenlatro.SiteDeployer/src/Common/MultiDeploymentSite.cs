/*
 * Holds one site URL, read by Newtonsoft.Json from the lowercase "url" property.
 */
using Newtonsoft.Json; 

namespace Zenlatro.SiteDeployer.Common { 
    public class MultiDeploymentSite {
        
        [JsonProperty("url")] 
        public string Url { get; set; } 
    }
}
