using System;
using Zenlatro.Common.Entities.BroadcastCenter;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Utilities;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.SiteAlert
{

	public class InsertItemReadReceiptsData
	{
		public InsertItemReadReceiptsData()
		{
		}

		public InsertItemReadReceiptsData(BroadcastCenterIdentifier saId, SiteAlert alert)
		{
			// Site-alert receipts carry a placeholder reader rather than a real user.
			ItemReadReceipt = new ItemReadReceipt {
				TenantId = saId.TenantId,
				SiteId = saId.SiteId,
				Reader = new UserId("dummy", "dummy", "dummy"), // no actual user id is assigned for a site alert because anonymous requests allowed given the the rest services is called by auto tasks. This field isn't really used when insert item read receipts by site alert though.
				Item = new IdName(alert.Id, alert.Title.GetFirstTranslatedText()),
				CreatedDate = alert.CreatedDate,
				ReadType = "SiteAlert",
				ttl = Math.Max(60 * 60 * 24L, CommonUtility.SecondsFromNowUntil(alert.ExpirationDate, 1L)),
			};
			// The user query selects the recipients. The continuation token and last user id
			// round-trip through AsString and ValueOf between runs.
			this.UserSql = alert.Delivery.DeliveryTo.UserSql;
		}

		public ItemReadReceipt ItemReadReceipt { get; set; }

		public string UserSql { get; set; }
		public string ContinuousToken { get; set; }
		public string LastUserId { get; set; }

		public string AsString()
		{
			return JsonConvert.SerializeObject(this);
		}

		/// <summary>
		/// Null or empty input returns null rather than throwing.
		/// </summary>
		public static InsertItemReadReceiptsData ValueOf(string data)
		{
			if (string.IsNullOrEmpty(data)) {
				return default;
			}

			return JsonConvert.DeserializeObject<InsertItemReadReceiptsData>(data);
		}
	}
}
