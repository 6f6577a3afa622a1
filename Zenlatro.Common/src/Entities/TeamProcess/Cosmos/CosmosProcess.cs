/*
 * Wraps a Process as a non-expiring Cosmos DB document, identified by the process metadata id and
 * partitioned by site under the "P-" prefix. Equality and hash code use only that id, so two
 * wrappers of the same process compare equal whatever their other fields hold.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.TeamProcess.Cosmos
{
	public class CosmosProcess : Process, ICosmosEntity
	{
		public const string Entity_Type = "P-";

		public CosmosProcess()
		{
		}

		public CosmosProcess(String tenantId, String siteId, Process pb) : base(pb)
		{
			TenantId = tenantId;
			SiteId = siteId;
		}

		//===== cosmos db system properties =============
		public String TenantId { get; set; }
		public String SiteId { get; set; }
		public String PartitionKey { get => BuildPartitionKey(SiteId); }
		public String EntityType { get => Entity_Type; }
		/// <summary>
		/// A missing Metadata or Id yields "?" instead of null, so such documents all get the id
		/// "?".
		/// </summary>
		public String id { get => Metadata?.Id ?? "?"; }

		public long ttl { get => -1; }

		//---------------------------------------------------------------

		public ValidationResponse Validate(String prefix = "")
		{
			var r = base.Validate(prefix);
			r.CheckRequired(prefix + "TenantId", TenantId);
			r.CheckRequired(prefix + "SiteId", SiteId);
			return r;
		}

		public static String BuildPartitionKey(String siteId)
		{
			return Entity_Type + siteId;
		}

		//---------------------------------------------------------------

		public override String ToString()
		{
			return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;
		}

		public override bool Equals(object obj)
		{
			// Types must match exactly, so an instance of a subclass never equals a plain
			// CosmosProcess.
			if (obj == null || GetType() != obj.GetType()) {
				return false;
			}
			return Equals((CosmosProcess)obj);
		}

		public bool Equals(CosmosProcess process)
		{
			// The comparison is string.Equals, which is ordinal and case-sensitive: "P1" and "p1"
			// differ.
			return process != null && Validator.Nvl(id, "x").Equals(Validator.Nvl(process.id, "y"));
		}

		public override int GetHashCode()
		{
			// Hashing on id alone matches Equals, so instances can be used as dictionary keys or
			// set members by id.
			return id == null ? 0 : id.GetHashCode();
		}

	}
}
