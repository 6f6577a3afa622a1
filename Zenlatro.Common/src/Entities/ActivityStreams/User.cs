/*
 * Defines a user with group IDs, persona names and a tenant, and derives the fields an
 * ICosmosEntity needs from its type code and Id.
 */
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Interfaces.ActivityStreams;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class User : UserBase, IAzureResource, ICosmosEntity
    {
        public static readonly string Entity_Type = "U";

        [JsonConstructor]
        public User() : base()
        {
        }

        public User(string id, string name) : base(id, name)
        {
        }

        public ISet<string> GroupIds { get; set; }
        public ISet<string> PersonaNames { get; set; }
        public string TenantId { get; set; }

        /// <summary>
        /// Joins the type code and tenant, so tenant "t1" gives "Ut1", and a null TenantId gives
        /// just "U".
        /// </summary>
        public string PartitionKey => EntityType + TenantId;

        public string EntityType => Entity_Type;

        public string id => this.Id;
        public long ttl => -1;

        public DbStatus DbStatus { get; set; }
    }
}
