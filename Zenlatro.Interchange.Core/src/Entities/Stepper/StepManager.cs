using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Enums.Stepper;
using Newtonsoft.Json;

namespace Zenlatro.Interchange.Core.Entities.Stepper
{
	/// <summary>
	/// A StepManager provides an extension hook into Process Stepper to complete or cancel steps from a remote specification
	/// </summary>
	public class StepManager : IdName
	{
		/// <summary>
		/// Defaults to the built-in manager type.
		/// </summary>
		public StepManagerType ManagerType { get; set; } = StepManagerType.Zenlatro;

		public StepManager() { }
		public StepManager(string id, string name) : base(id, name) { }
		[JsonConstructor]
		public StepManager(string id, string name, StepManagerType type) : base(id, name)
		{
			ManagerType = type;
		}
	}
}
