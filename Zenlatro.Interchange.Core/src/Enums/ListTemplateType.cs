/*
 * A list template kind enum with a single value, GenericList.
 */
namespace Zenlatro.Interchange.Core.Enums
{
    public enum ListTemplateType
    {
        GenericList
    }
}
