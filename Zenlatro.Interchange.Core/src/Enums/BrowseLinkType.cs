namespace Zenlatro.Interchange.Core.Enums
{
    /// <summary>
    /// Enum to contain the Types of link to browse.
    /// </summary>
    public enum BrowseLinkType
    {
        /// <summary>
        /// LINK is 0 and so is the default when no type is given.
        /// </summary>
        LINK,
        IMAGE,
        VIDEO
    }
}
