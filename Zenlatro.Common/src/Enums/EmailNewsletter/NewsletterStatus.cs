/*
 * Newsletter stages spaced by five; Any is zero and no member takes 20.
 */
namespace Zenlatro.Common.Enums.EmailNewsletter
{
    public enum NewsletterStatus
    {
        Any = 0,
        Draft = 1,
        Review = 5,
        Rework = 10,
        Delivery = 15,
        Completed = 25,
        Canceled = 30
    }
}
