namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Email Address
    /// </summary>
    /// <remarks>Do not add any methods to this interface as this is used across system outside of Common project is not context to static resource class in common, so any method will increase complexty</remarks>
    public interface IEmailAddress
    {
        /// <summary>
        /// User Name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// User email address
        /// </summary>
        string EmailAddress { get; }
    }
}
