using Zenlatro.Common.Enums;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Resolve Property Naming
    /// </summary>
    public interface IPropertyNameResolver
    {
        /// <summary>
        /// Resolve Property Name
        /// </summary>
        /// <param name="name"></param>
        /// <param name="category"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        string Resolve(string name, PropertyCategory category, PropertyType type);
    }
}
