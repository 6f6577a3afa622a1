/*
 * Describes how to reach one external store or service: endpoints, account and database names,
 * credentials, subscription and resource-group placement, and throughput. Members marked to ignore
 * nulls are left out of serialized JSON while unset. ShardSize has no such marker and defaults to
 * one. IsLocalAuthDisabled is read-only and is derived from EndpointUrl on each access.
 */
using Zenlatro.Common.Utilities;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities
{
    public class ExternalConnection
    {

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> EndPoints { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DataCenter { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Database { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string EndpointUrl { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Region { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Domain { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Username { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Password { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UploadPath { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SharepointResourceId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SubscriptionId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ResourceGroup { get; set; }
        
        /// <summary>
        /// Null leaves throughput out of the JSON rather than writing a number.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Throughput { get; set; }

        /// <summary>
        /// The Cosmos DB client's connection mode, "Direct" or "Gateway"; left out, the SDK's default (Direct).
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ConnectionMode { get; set; }

        public int ShardSize { get; set; } = 1;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool IsLocalAuthDisabled { 
            get { 
                return !CommonUtility.TryGetValueByKey(EndpointUrl, ';', "AccountKey", out string _);
            } 
        }
    }
}
