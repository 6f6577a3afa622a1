namespace Zenlatro.Interchange.Core.Enums
{
    /// <summary>
    /// Enum to contain the type of field mapping
    /// </summary>
    public enum FieldMappingType
    {
        /// <summary>
        /// Type is 0 and so is the default mapping kind.
        /// </summary>
        Type,
        Field,
        List,
        Content,
        ContentType,
        Metadata,
        Description,
        String
    }
}
