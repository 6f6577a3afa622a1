namespace Zenlatro.Common.Enums.Rest
{
    /// <summary>
    /// Fields a comments list can be ordered by.
    /// </summary>
    public enum CommentsView
    {
        CreatedDate
    }
}
