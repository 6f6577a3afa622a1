/*
 * Item kinds, with Unknown pinned at zero as the default.
 */
namespace Zenlatro.Common.Enums.BroadcastCenter
{
    public enum ItemType
    {
        Unknown = 0,
        CorporateMessage = 1,
        EmailNewsletter = 2,
        SiteAlert = 3
    }
}
