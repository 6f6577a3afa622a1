/*
 * Byte-sized subscription states with fixed values 1 to 9, none at zero.
 */
namespace Zenlatro.Common.Enums.ActivityStreams
{
	public enum SubscriptionStatus : byte
	{
		Disabled = 1,
		SyncingUsers = 2,
		Deploying = 3,
		Active = 4,
		Disabling = 5,
		Deleting = 6,
		New = 7,
		Enabled = 8,
		SyncingData = 9
	}
}
