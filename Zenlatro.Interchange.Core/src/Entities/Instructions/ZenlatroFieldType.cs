namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    /// <summary>
    /// Enum to contain all Zenlatro field types
    /// </summary>
    public enum ZenlatroFieldType
    {
        /// <summary>
        /// Text is 0 and so is the default; appending new members keeps existing numbers stable.
        /// </summary>
        Text,
        Note,
        Choice,
        Number,
        Currency,
        DateTime,
        Lookup,
        HTML,
        Image,
        URL,
        Boolean,
        LookupMulti,
        MultiChoice,
        TaxonomyFieldType,
        TaxonomyFieldTypeMulti
    }
}
