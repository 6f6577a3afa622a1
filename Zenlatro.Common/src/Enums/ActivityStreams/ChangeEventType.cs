/*
 * Byte bit flags in which AddOrUpdate is 3 and AddOrUpdateOrDelete is 7, combining the
 * single-event bits.
 */
namespace Zenlatro.Common.Enums.ActivityStreams
{
	public enum ChangeEventType : byte
	{
		Add = (1 << 0),
		Update = (1 << 1),
		AddOrUpdate = (1 << 0) | (1 << 1),
		Delete = (1 << 2),
		AddOrUpdateOrDelete = (1 << 0) | (1 << 1) | (1 << 2),
		Upcoming = (1 << 3),
		Published = (1 << 4),
		MessageArrived = (1 << 5)
	}
}
