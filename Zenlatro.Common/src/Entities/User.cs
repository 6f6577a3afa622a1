/*
 * Persisted user record that adds tenant and site keys, persona names, group ids and an admin flag
 * to UserBase. Users are partitioned by tenant, so tenant "t1" gives partition "U-t1" and all of a
 * tenant's users share it. IsAdmin is left out of JSON and so is not stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Represent a saved user.
    /// </summary>
    public class User : UserBase, ICosmosEntity
    {
        public static readonly String Entity_Type = "U";

        /// <summary>
        /// Persona names compare case-insensitively, so "Editor" and "editor" are one entry; a set
        /// assigned from outside keeps its own comparer.
        /// </summary>
        public ISet<String> PersonaNames { get; set; } = new HashSet<String>(StringComparer.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool IsAdmin { get; set; } = false;

        public long ttl { get; } = -1;

        // Needed for deserialize...
        [JsonConstructor]
        public User() { }

        public User(String id, String name, String userPrincipalName) : base(id, name, userPrincipalName)
        {
        }

        public User(UserBase ub) : base(ub)
        {
        }
        public ISet<string> GroupIds { get; set; }

        #region Lookup keys
        public string TenantId { get; set; }
		public string SiteId { get; set; }
		public string PartitionKey { get { return BuildPartitionKey(TenantId); } }
		public string EntityType { get { return Entity_Type; } }
		public string id { get { return Id; } }

		#endregion

		#region Validation

		/// <summary>
		/// Groups allowed based on settings...
		/// </summary>
		/// <returns></returns>
		public bool AreGroupIdsMaxedOut()
		{
		    // False for null or empty GroupIds; true once the count reaches the configured
		    // maximum, e.g. 50 groups with a limit of 50.
		    return !Validator.IsNullOrEmpty(GroupIds) && GroupIds.Count >= AppSettings.MaxGroupsPerUser;
		}

        public new ValidationResponse Validate(String prefix)
        {
            return base.Validate(prefix);
        }
        #endregion
        
        public static string BuildPartitionKey(String tenantId)
        {
            return User.Entity_Type + "-" + tenantId;
        }
    }
}
