/*
 * Alert states; All is zero, Draft 1, Published 20.
 */
namespace Zenlatro.Common.Enums.SiteAlert
{
    public enum SiteAlertStatus
    {
        All = 0,
        Draft = 1,
        Published = 20
    }
}
