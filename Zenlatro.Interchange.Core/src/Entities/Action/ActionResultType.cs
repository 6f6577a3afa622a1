/*
 * Kinds of outcome an action result can report, from Error to Custom.
 */
namespace Zenlatro.Interchange.Core.Entities.Action
{
    public enum ActionResultType
    {
        Error,
        Success,
        Warning,
        Information,
        Custom
    };
}
