/*
 * Bookmark kinds numbered 0 to 7 by position; inserting one renumbers the later ones.
 */
namespace Zenlatro.Portal.Common.Enums;

public enum BookmarkKey
{
    BookmarkLink,

    BookmarkType,

    Group,

    User,

    Persona,

    UserPreference,

    QueueProcess,

    ResetTenant
}
