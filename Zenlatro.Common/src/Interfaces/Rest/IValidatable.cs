using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Interfaces.Rest
{
    /// <summary>
    /// Validation interface
    /// </summary>
    public interface IValidatable
    {
        /// <summary>
        /// Validate Call
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        ValidationResponse Validate(string prefix = "");
    }
}
