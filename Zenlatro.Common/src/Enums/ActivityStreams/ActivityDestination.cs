/*
 * Byte-sized bit flags 1, 2 and 4, so destinations can combine.
 */
namespace Zenlatro.Common.Enums.ActivityStreams
{
	public enum ActivityDestination : byte
	{
		Browser = 1 << 0,
		Email = 1 << 1,
		ZenlatroNotification = 1 << 2
	}
}
