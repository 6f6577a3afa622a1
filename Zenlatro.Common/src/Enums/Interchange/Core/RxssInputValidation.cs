namespace Zenlatro.Common.Enums.Interchange.Core
{
    /// <summary>
    /// None is zero, so validation is off by default.
    /// </summary>
    public enum RxssInputValidation
    {
        /// <summary>
        /// No input validation. Only saves objects.
        /// </summary>
        None = 0,

        /// <summary>
        /// Opinionated input validation. Errors on unexpected fields.
        /// Throws an error if client provided Value for a readonly field.
        /// </summary>
        Error,

        /// <summary>
        /// Minimalist intput validation. Scrubs out unexpected fields.
        /// Scrubs out client provided Values for readonly fields and 
        /// use the original read values.
        /// </summary>
        Scrub
    }
}
