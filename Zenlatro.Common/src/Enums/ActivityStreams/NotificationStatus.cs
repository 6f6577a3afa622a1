/*
 * Byte-sized notification stages numbered 0 through 4 in declared order.
 */
namespace Zenlatro.Common.Enums.ActivityStreams
{
	public enum NotificationStatus : byte
	{
		Started = 0,
		InProgress = 1,
		ProcessFinished = 2,
		CollectMetrics = 3,
		Completed = 4
	}
}
