/*
 * Property name resolver that returns the name unchanged, ignoring category and type; the type is
 * marked serializable.
 */
using Zenlatro.Common.Enums;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Factory
{
    [System.Serializable]
    public class CamlPropertyNameResolver : IPropertyNameResolver
    {
        public string Resolve(string name, PropertyCategory category, PropertyType type)
        {
            return name;
        }
    }
}
