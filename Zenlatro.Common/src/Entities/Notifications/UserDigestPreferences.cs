/*
 * Stores one user's digest settings for a site as a Cosmos DB entity keyed by the user's id,
 * including the frequency, the last send time and the links used in the email. DueDate works out
 * the next send time from SentDate and Status. ProcessingGroup splits users into groups by the
 * first character of their id. IsExcluded filters notifications by type, and CheckAppMgrDomain
 * finds the domain for links, possibly rewriting UnsubscribeUrl in place.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Notifications;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Utilities;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
	public class UserDigestPreferences : IAzureResource, ICosmosEntity, IValidatable
	{
		public static readonly string Entity_Type = "UDP-";

		#region General

		public UserBase User { get; set; }

		public ISet<string> ExcludeNotificationTypes { get; set; }

		public string UnsubscribeUrl { get; set; }

		public string PreferencesUrl { get; set; }

		public long DueDate
		{
			get
			{
				// Daily adds one day and any other status adds seven. With Daily, a SentDate of
				// noon today gives noon tomorrow, returned as Unix seconds.
				return CommonUtility.ToUnixSeconds(SentDate.AddDays(DigestStatus.Daily == Status ? 1 : 7));
			}
		}

		public string QueueMessageId { get; set; }

		/// <summary>
		/// Takes the first character of the user id, so an id starting with "a" gives group "a"; a
		/// missing user gives "0". The id must not be empty.
		/// </summary>
		public string ProcessingGroup => (id ?? "0").Substring(0, 1);

		public string TenantId { get; set; }

		public string SiteId { get; set; }

		public string PartitionKey => BuildPartitionKey(SiteId);

		public string EntityType => Entity_Type;

		public string id => User?.Id;

		public long ttl => -1;

		#endregion

		#region API Use only

		public DigestStatus Status { get; set; } = DigestStatus.Off;

		/// <summary>
		/// New instances start one day back in UTC, so a new Daily record is due at about the time
		/// it was created.
		/// </summary>
		public DateTime SentDate { get; set; } = DateTime.UtcNow.AddDays(-1);

		#endregion

		public ValidationResponse Validate(string prefix)
		{
			ValidationResponse res = new ValidationResponse();

			// The user's own checks and the email check run only when User is present, so
			// User.EmailAddress is never read from a null User.
			if (res.CheckRequired(prefix + "User", User))
			{
				res.CheckValid(prefix + "User.", User);
				res.CheckRequired(prefix + "User.EmailAddress", User.EmailAddress);
			}

			res.CheckRequired(prefix + "TenantId", TenantId);
			res.CheckRequired(prefix + "SiteId", SiteId);
			res.CheckRequired(prefix + "UnsubscribeUrl", UnsubscribeUrl);

			return res;
		}

		public bool IsExcluded(Notification notification)
		{
			// A null notification, or one without a type, is always excluded.
			if (notification?.Type == null)
			{
				return true;
			}
			else if (ExcludeNotificationTypes != null && ExcludeNotificationTypes.Contains(notification.Type))
			{
				return true;
			}

			return false;
		}

		public static string BuildPartitionKey(string siteId)
		{
			return UserDigestPreferences.Entity_Type + siteId;
		}

		/// <summary>
		/// With no customer, returns the host of UnsubscribeUrl, or empty when the url is missing
		/// or not an absolute Uri. With a customer, replaces OldAppMgrDomain with AppMgrDomain
		/// inside UnsubscribeUrl, changing this object, and returns AppMgrDomain.
		/// </summary>
		public string CheckAppMgrDomain(AzureCustomerIdentifier customer)
		{
			if (customer == null)
			{
				if (string.IsNullOrEmpty(UnsubscribeUrl))
				{
					return string.Empty;
				}

				try
				{
					var uri = new Uri(UnsubscribeUrl);
					return uri.DnsSafeHost;
				}
				catch
				{
					return string.Empty;
				}
			}

			if (!Validator.IsNullOrEmpty(customer.OldAppMgrDomain))
			{
				if (!Validator.IsNullOrEmpty(UnsubscribeUrl))
				{
					UnsubscribeUrl = UnsubscribeUrl.Replace(customer.OldAppMgrDomain, customer.AppMgrDomain);
				}
			}

			return customer.AppMgrDomain;
		}
	}
}
