/*
 * Distribution states with explicit values 0 to 3, New as default.
 */
namespace Zenlatro.Common.Enums
{
	public enum DistributionStatus
	{
		New = 0,
		InProgress = 1,
		Success = 2,
		Failed = 3
	}
}
