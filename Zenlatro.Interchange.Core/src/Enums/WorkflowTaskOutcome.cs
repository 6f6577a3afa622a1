namespace Zenlatro.Interchange.Core.Enums
{
    /// <summary>
    /// enum class to probide workflow task outcome enum values
    /// </summary>
    public enum WorkflowTaskOutcome
    {
        /// <summary>
        /// To represent All 
        /// </summary>
        All = -1,
        /// <summary>
        /// To represent not stared status
        /// </summary>
        NotStarted = 0,
        /// <summary>
        /// To represent Rejected Tasks
        /// </summary>
        Rejected = 17,
        /// <summary>
        /// To represent Approved Tasks
        /// </summary>
        Approved = 16,
        /// <summary>
        /// To represent Cancelled Tasks
        /// </summary>
        Cancelled = 15,
    }
}
