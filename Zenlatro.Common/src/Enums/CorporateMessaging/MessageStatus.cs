/*
 * Message stages spaced by five from Review, with Unknown at zero and Canceled at 30.
 */
namespace Zenlatro.Common.Enums.CorporateMessaging
{
    public enum MessageStatus
    {
        Unknown = 0,
        Draft = 1,
        Review = 5,
        Rework = 10,
        Delivery = 15,
        Published = 20,
        Completed = 25,
        Canceled = 30
    }
}
