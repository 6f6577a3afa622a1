/*
 * Carries one of two kinds of digest queue message, told apart only by whether
 * UserDigestPreferences is set. A timer message names a tenant, site and processing group. A
 * digest message carries a user's preferences together with the site's notification settings and
 * email template. Messages travel as JSON, which ValueOf parses.
 */
using Newtonsoft.Json;
using System;

namespace Zenlatro.Common.Entities.Notifications
{
	public class DigestQueueMessage : BaseQueueMessage
	{
		public DigestQueueMessage()
		{
		}

		/// <summary>
		/// This timer form leaves UserDigestPreferences null, so IsTimer returns true.
		/// </summary>
		public DigestQueueMessage(string tenantId, string siteId, string processingGroup, string continuationToken = null)
		{
			this.TenantId = tenantId;
			this.SiteId = siteId;
			this.ProcessingGroup = processingGroup;
			this.ContinuationToken = continuationToken;
		}

		/// <summary>
		/// In this digest form, tenant and site are taken from prefs, so prefs must not be null.
		/// digestMsg is read here only when sentDate is null, to supply its SentDate.
		/// </summary>
		public DigestQueueMessage(UserDigestPreferences digestMsg, NotificationPreferences prefs, DigestEmailTemplates det, DateTime? sentDate = null, string continuationToken = null)
		{
			this.UserDigestPreferences = digestMsg;
			this.NotificationPreferences = prefs;
			this.DigestEmailTemplates = det;
			this.SentDate = sentDate ?? digestMsg.SentDate;
			this.ContinuationToken = continuationToken;
			this.TenantId = prefs.TenantId;
			this.SiteId = prefs.SiteId;
		}

		public string ContinuationToken { get; set; }

		public string ProcessingGroup { get; set; }

		public string SiteId { get; set; }

		public UserDigestPreferences UserDigestPreferences { get; set; }

		public NotificationPreferences NotificationPreferences { get; set; }

		public DigestEmailTemplates DigestEmailTemplates { get; set; }

		public DateTime? SentDate { get; set; }


		public static DigestQueueMessage ValueOf(string message)
		{
			// Null or empty text gives null instead of a parse error.
			if (string.IsNullOrEmpty(message)) {
				return null;
			}
			return JsonConvert.DeserializeObject<DigestQueueMessage>(message);
		}


		public bool IsTimer()
		{
			return UserDigestPreferences == null;
		}


		public bool IsDigest()
		{
			return UserDigestPreferences != null;
		}


		public override string ToString()
		{
			// Serializes only UserDigestPreferences, so a timer message prints as "null".
			return JsonConvert.SerializeObject(this.UserDigestPreferences);
		}
	}
}
