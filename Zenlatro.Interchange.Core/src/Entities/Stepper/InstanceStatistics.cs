using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Entities.Stepper
{
	/// <summary>
	/// Carries the aggregate counts for the number of plan instances created, completed, canceled, and open;
	/// </summary>
	public class InstanceStatistics
	{
		public uint CreatedCount { get; set; }
		public uint CompletedCount { get; set; }
		public uint CanceledCount { get; set; }

		/// <summary>
		/// Unsigned subtraction: if completed plus canceled exceeds created, this wraps to a huge
		/// number instead of going negative.
		/// </summary>
		public uint OpenCount => CreatedCount - (CompletedCount + CanceledCount);
	}
}
