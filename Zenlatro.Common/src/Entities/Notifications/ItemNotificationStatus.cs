/*
 * Two shared instances stand for enabled and disabled. ValueOf maps any string to one of them,
 * matching "enabled" regardless of case and treating null or any other text as disabled.
 */
namespace Zenlatro.Common.Entities.Notifications
{
	public sealed class ItemNotificationStatus
	{
		public static readonly ItemNotificationStatus Enabled = new ItemNotificationStatus("Enabled");
		public static readonly ItemNotificationStatus Disabled = new ItemNotificationStatus("Disabled");

		private string _status;

		private ItemNotificationStatus(string status)
		{
			_status = status;
			IsEnabled = IsEnabledValue(status);
		}

		public bool IsEnabled { get; }


		public static ItemNotificationStatus ValueOf(string status)
		{
			return IsEnabledValue(status) ? Enabled : Disabled;
		}


		private static bool IsEnabledValue(string status)
		{
			return status != null && "ENABLED".Equals(status.ToUpper());
		}
	}
}
