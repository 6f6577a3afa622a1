namespace Zenlatro.Common.Entities.ContentWorkflow
{
    /// <summary>
    /// This object is used to update the status of an item's .Checkin or .Approval workflow task.
    /// In the case of .Approval: Rejected items must include Comments.
    /// A set of ItemStatus can be used to batch update the status
    /// </summary>
    public class ItemStatus {
        /// <remarks>
        /// The item is identified by its ItemId.
        /// <see cref="ContentWorkflowItem.ItemId"/>
        /// </remarks>
        public int ItemId { get; set; }

        /// <summary>
        /// <see cref="ContentWorkflowTask.Status"/>
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// When true the status applies to the review shared through the item's MasterId rather
        /// than to the item alone.
        /// </summary>
        public bool ApplyMasterReview { get; set; }

        /// <summary>
        /// Status can be null, which prints as an empty value.
        /// </summary>
        public override string ToString() => $"Item: {ItemId}: {Status}";
        public ItemStatus() { }
    }
}
