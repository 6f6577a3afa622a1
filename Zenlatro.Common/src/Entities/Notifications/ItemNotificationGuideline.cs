/*
 * Stores, for each item, the notification types that the item's authors have opted out of. It is a
 * Cosmos DB entity whose id is the item's id and whose partition is keyed by site. Validate runs
 * the base-class checks first and then defaults a null exclusion set to empty. IsExcluded decides
 * whether one recipient should be left out for one notification type.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
	public class ItemNotificationGuideline : ItemNotificationGuidelineBase, IAzureResource, ICosmosEntity, IValidatable
	{
		public static readonly string Entity_Type = "ING-";

		#region General

		public ItemReference Item { get; set; }

		public PunchClockEntry LastModified { get; set; }

		public string TenantId { get; set; }

		public string SiteId { get; set; }

		public string PartitionKey => BuildPartitionKey(SiteId);

		public string EntityType => Entity_Type;

		/// <summary>
		/// Item must be set before id is read.
		/// </summary>
		public string id => Item.Id;

		public long ttl { get; set; } = -1;

		#endregion


		/// <summary>
		/// Declared with new rather than as an override, so a call made through a base-class
		/// reference runs only the base checks.
		/// </summary>
		public new ValidationResponse Validate(string prefix)
		{
			ValidationResponse res = base.Validate(prefix);

			if (AuthorExcludedNotificationTypes == null)
			{
				AuthorExcludedNotificationTypes = new HashSet<string>();
			}

			res.CheckRequiredAndValid("Item", Item);

			res.CheckRequired(prefix + "TenantId", TenantId);
			res.CheckRequired(prefix + "SiteId", SiteId);

			return res;
		}

		/// <summary>
		/// A missing type or a null recipient counts as excluded. Otherwise the result is true only
		/// when the type is in the exclusion set and the recipient is one of the item's authors;
		/// for example, an excluded type sent to a non-author gives false.
		/// </summary>
		public bool IsExcluded(string notificationType, UserId recipient)
		{
			if (Validator.IsNullOrEmpty(notificationType) || recipient == null)
			{
				return true;
			}
			else if (Validator.IsNullOrEmpty(AuthorExcludedNotificationTypes))
			{
				return false;
			}
			else if (!AuthorExcludedNotificationTypes.Contains(notificationType))
			{
				return false;
			}
			else if (Validator.IsNullOrEmpty(Item?.Authors) || !Item.Authors.Contains(recipient))
			{
				return false;
			}

			return true;
		}

		public static string BuildPartitionKey(string siteId)
		{
			return ItemNotificationGuideline.Entity_Type + siteId;
		}


		public override string ToString()
		{
			return base.ToString() + "; TenantId = " + TenantId + "; Item = " + (Item == null ? "null" : Item.ToString());
		}
	}
}
