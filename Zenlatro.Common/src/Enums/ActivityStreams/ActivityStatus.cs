/*
 * Normal is zero; Created and Processed are separate bits 1 and 2.
 */
namespace Zenlatro.Common.Enums.ActivityStreams
{
	public enum ActivityStatus : byte
	{
		Normal = 0,
		Created = 1 << 0,
		Processed = 1 << 1
	}
}
