namespace Zenlatro.Interchange.Core.Entities
{
    /// <summary>
    /// Used in Package entity to identify whether the file is App or Item
    /// </summary>
    public enum ObjectType
    {
        /// <summary>
        /// App means the packaged file is an application; Item means a single item.
        /// </summary>
        App,
        Item,
        List
    }
}
