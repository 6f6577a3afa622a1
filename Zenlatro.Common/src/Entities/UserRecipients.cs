using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Who a delivery goes to and how far it has got.
    /// </summary>
    public class UserRecipients : IValidatable
    {
        public UserFilter DeliveryTo { get; set; }

        public int ToRecipientCount { get; set; }

        public int FailedDeliveryCount { get; set; }

        public bool IsDeliveryCompleted { get; set; }

        /// <summary>
        /// Takes the recipients of src; the delivery progress held here is kept.
        /// </summary>
        public void Update(UserRecipients src)
        {
            DeliveryTo = src?.DeliveryTo;
        }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckRequiredAndValid(prefix + nameof(DeliveryTo), DeliveryTo);
            return vr;
        }
    }
}
