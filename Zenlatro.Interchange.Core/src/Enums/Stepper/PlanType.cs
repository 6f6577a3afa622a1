namespace Zenlatro.Interchange.Core.Enums.Stepper
{
    /// <summary>
    /// Is the actual execution plan ordered or unordered 
    /// </summary>
    public enum PlanType : byte
    {
        /// <summary>
        /// All the steps can be executed and in any order
        /// </summary>
        UnorderedSteps = 0,
        /// <summary>
        /// Steps are executed in a defined order
        /// </summary>
        OrderedSteps = 1
    }
}
