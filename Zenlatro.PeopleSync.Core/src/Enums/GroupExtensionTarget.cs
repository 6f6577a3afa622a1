/*
 * Chooses which group extension data is fetched: all, tags only, or types only.
 */
namespace Zenlatro.PeopleSync.Core.Enums;

public enum GroupExtensionTarget
{
    All = 0,
    Tags = 1,
    Types = 2
}
