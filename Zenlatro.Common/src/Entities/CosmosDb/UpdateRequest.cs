/*
 * Carries the container name, partition key and id that locate one stored document, plus a JSON
 * string body; validation flags each of these four when missing and, unlike the query and upgrade
 * requests, fills in no defaults.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.CosmosDb
{
    public class UpdateRequest : IValidatable
    {
        [JsonConstructor]
        public UpdateRequest()
        {
        }

        public string ContainerName { get; set; }

        public string PartitionKey { get; set; }

        public string Id { get; set; }

        public string JsonObject { get; set; }

        #region IValidatable

        /// <summary>
        /// Explicit interface implementation, so Validate is reachable only through an IValidatable
        /// reference, not on an UpdateRequest variable.
        /// </summary>
        ValidationResponse IValidatable.Validate(string prefix)
        {
            ValidationResponse valid = new ValidationResponse();
            valid.CheckRequired("ContainerName", ContainerName);
            valid.CheckRequired("PartitionKey", PartitionKey);
            valid.CheckRequired("Id", Id);
            valid.CheckRequired("JsonObject", JsonObject);
            return valid;
        }
        #endregion

        public override string ToString()
        {
            return "Update ContainerName: " + ContainerName + "; JsonObject: " + JsonObject;
        }
    }
}
