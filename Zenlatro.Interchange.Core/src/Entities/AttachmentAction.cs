namespace Zenlatro.Interchange.Core.Entities
{
    /// <summary>
    /// Enum to take action on a list attachment
    /// </summary>
    public enum AttachmentAction
    {
        /// <summary>
        /// Tells the caller whether to attach or detach a list attachment.
        /// </summary>
        Add,
        Remove
    }
}
