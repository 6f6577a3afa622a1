namespace Zenlatro.Common.Entities.Comments
{
    /// <summary>
    /// Extended information within each Comment that is not stored at the time of the comment creation, nor
    /// is it maintained with the same consistency, but rather is stored at a later time, and may not be 
    /// set for every record in a set of comments or replies.
    /// </summary>
    public class CommentMetric
    {
        /// <summary>
        /// CountOf holds one of these two constants to show what Total counts.
        /// </summary>
        public const string CountOfReactions = "Reactions";

        public const string CountOfChildren = "Children";

        public CommentMetric()
        {
        }

        /// <summary>
        /// Total is unsigned, so "unknown" cannot be expressed as -1 the way Comment.ChildCount
        /// does it.
        /// </summary>
        public CommentMetric(Comment comment, uint total, string countOf)
        {
            Comment = comment;
            Total = total;
            CountOf = countOf;
        }

        /// <summary>
        /// Aggregation of reactions or children based on upper nibble of requestMetrics parameter
        /// </summary>
        public uint Total { get; set; }

        /// <summary>
        /// Indicates whether reactions or children have been stored in Total
        /// </summary>
        public string CountOf { get; set; }

        /// <summary>
        /// Comment this instance is for
        /// </summary>
        public Comment Comment { get; set; }
    }
}
