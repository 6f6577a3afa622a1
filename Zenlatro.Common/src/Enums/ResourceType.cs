/*
 * Resource kinds, with SharePoint at zero as the default.
 */
namespace Zenlatro.Common.Enums
{
    public enum ResourceType
    {
        SharePoint,
        Graph,
        Api
    }
}
