namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    /// <summary>
    /// Enum to contain the DefaultValueType in Xml
    /// </summary>
    public enum DefaultValueType
    {
        /// <summary>
        /// Text is the default; Calculated marks a value worked out rather than used as given.
        /// </summary>
        Text,
        Calculated
    }
}
