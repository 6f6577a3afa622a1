using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Interchange.Core.Entities.Stepper
{
	/// <summary>
	/// Create a plan instance by specifying the plan to use and the subject it corresponds to.
	/// </summary>
	public class PlanInstanceRequest : IValidatable
	{
		/// <summary>
		/// The process plan id that the new plan instance will take on.
		/// </summary>
		public string PlanId { get; set; }
		/// <summary>
		/// The subject that will take on this instance of the plan from instance start to close.
		/// </summary>
		public IdName Subject { get; set; }

		public ValidationResponse Validate(string prefix)
		{
			var vr = new ValidationResponse();
			// The third argument is passed only for PlanId; its meaning comes from CheckRequired.
			vr.CheckRequired(prefix + "PlanId", PlanId, false);
			vr.CheckRequired(prefix + "Subject", Subject);
			vr.CheckValid(prefix + "Subject", Subject);
			return vr;
		}
	}
}
