/*
 * Plain result record pairing a site URL with a success flag and a message.
 */
using Newtonsoft.Json; 

namespace Zenlatro.SiteDeployer.Common
{
    public class MultiDeploymentStatus { 
        public string Url { get; set; } 
        public bool Success { get; set; }
        public string Message { get; set; } 
    }
}
