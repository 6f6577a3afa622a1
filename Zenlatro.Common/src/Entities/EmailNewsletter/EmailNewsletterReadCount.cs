/*
 * Read-receipt tally for newsletters sent by email, with ReadType set to Email and recipient and
 * delivered counts added.
 */
using Zenlatro.Common.Entities.Notifications;

namespace Zenlatro.Common.Entities.EmailNewsletter
{
    public class EmailNewsletterReadCount : ItemReadReceiptCount
    {
        public EmailNewsletterReadCount()
        {
            ReadType = "Email";
        }

        public uint RecipientCount { get; set; }
        public uint DeliveredCount { get; set; }
    }
}
