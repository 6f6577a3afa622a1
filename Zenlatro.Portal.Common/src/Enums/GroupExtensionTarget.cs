/*
 * What a group extension targets; the longer names alias the first three.
 */
namespace Zenlatro.Portal.Common.Enums;

public enum GroupExtensionTarget
{
    All = 0,
    Tags = 1,
    Types = 2,

    TagsAndTypes = All,
    TagsOnly = Tags,
    TypesOnly = Types
}
