/*
 * Application category: Default is 0, the value a new field starts with; Custom is 1.
 */
namespace Zenlatro.Interchange.Core.Enums
{
    /// <summary>
    /// Application Category
    /// </summary>
    public enum AppCategory
    {
        #region Default Values

        Default,

        #endregion Default Values

        #region Custom Values

        Custom

        #endregion Custom Values
    }
}
