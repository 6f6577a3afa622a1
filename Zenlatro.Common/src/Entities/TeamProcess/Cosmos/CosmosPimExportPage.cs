/*
 * Stores one page of an export's contents as its own Cosmos DB document in a per-site partition,
 * expiring three days after it is written. Page ids are the export id, a hyphen and the page
 * number, so all pages of one export share the prefix that IdPrefix returns. Validation requires
 * tenant, site, id and contents.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.TeamProcess.Cosmos
{
	public class CosmosPimExportPage : ICosmosEntity
	{
		public const String Entity_Type = "PEP-";

		/// <summary>
		/// 60 * 60 * 24 * 3 = 259200 seconds.
		/// </summary>
		public const long Expiration = 60 * 60 * 24 * 3;  //3 days, in seconds

		public CosmosPimExportPage()
		{
		}

		public CosmosPimExportPage(String tenantId, String siteId, String exportId, int page, String contents)
		{
			TenantId = tenantId;
			SiteId = siteId;
			Contents = contents;
			// Example: export "abc", page 2 gives id "abc-2"; IdPrefix("abc") returns "abc-", the
			// start of every page id of that export.
			id = IdPrefix(exportId) + page;
		}


		//===== CosmosPimExportPage and PimExportPage ===========================

		public String Contents { get; set; }

		//===== cosmos db system properties =============

		public String TenantId { get; set; }

		public String SiteId { get; set; }

		public String PartitionKey { get => BuildPartitionKey(SiteId); }

		public String EntityType { get => Entity_Type; }

		/// <summary>
		/// Unlike the export document, id is stored rather than derived, so it has a setter.
		/// </summary>
		public String id { get; set; }

		public long ttl { get => Expiration; }

		//---------------------------------------------------------------

		public ValidationResponse Validate(String prefix = "")
		{
			var r = new ValidationResponse();
			r.CheckRequired(prefix + "TenantId", TenantId);
			r.CheckRequired(prefix + "SiteId", SiteId);
			r.CheckRequired(prefix + "id", id);
			r.CheckRequired(prefix + "Contents", Contents);
			return r;
		}

		public static String BuildPartitionKey(String siteId)
		{
			return Entity_Type + siteId;
		}

		public static String IdPrefix(String exportId)
		{
			return exportId + "-";
		}

		//---------------------------------------------------------------

		public override String ToString()
		{
			return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;
		}
	}
}
