/*
 * End-user view of a newsletter that adds the To recipient count taken from the copied
 * newsletter's delivery settings.
 */
namespace Zenlatro.Common.Entities.EmailNewsletter
{
    /// <summary>
    /// Common settings returned to End User
    /// </summary>
    public class UserEmailNewsletterBase : EmailNewsletterBase
    {
        public UserEmailNewsletterBase() { }

        public UserEmailNewsletterBase(EmailNewsletter copy) : base(copy)
        {
            // A null copy or a missing Delivery gives a count of 0.
            this.ToRecipientCount = copy?.Delivery?.ToRecipientCount ?? 0;
        }

        public int ToRecipientCount { get; set; }

        public override string ToString()
        {
            return "Email Newsletter ID: " + Id + ", FlowProcessId: " + FlowProcessId;
        }
    }
}
