/*
 * Wraps a PimExport as a Cosmos DB document by adding tenant and site ids, a partition key built
 * from the "PE-" prefix and the site id, and a ttl of -1. Validation runs the base checks first
 * and then requires both ids.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.TeamProcess.Cosmos
{
	public class CosmosPimExport : PimExport, ICosmosEntity
	{
		public const String Entity_Type = "PE-";

		/// <summary>
		/// In Cosmos DB a ttl of -1 means the document does not expire.
		/// </summary>
		public const long Expiration = -1;  //no expiration

		public CosmosPimExport()
		{
		}

		public CosmosPimExport(String tenantId, String siteId, PimExport export) : base(export)
		{
			TenantId = tenantId;
			SiteId = siteId;
		}

		public String TenantId { get; set; }

		public String SiteId { get; set; }

		/// <summary>
		/// Example: site "s1" gives partition "PE-s1", so all exports of one site share a
		/// partition.
		/// </summary>
		public String PartitionKey { get => BuildPartitionKey(SiteId); }

		public String EntityType { get => Entity_Type; }

		/// <summary>
		/// Cosmos DB reads the document id from lower-case "id"; this mirrors the inherited Id.
		/// </summary>
		public String id { get => Id; }

		public long ttl { get => Expiration; }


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
	}
}
