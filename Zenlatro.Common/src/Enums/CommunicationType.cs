/*
 * Communication kinds numbered from zero in declared order.
 */
namespace Zenlatro.Common.Enums
{
    public enum CommunicationType
    {
        SMS,
        SmsDeliveryReceipt,
        PushNotification,
        WhatsApp,
        Teams
    }
}
