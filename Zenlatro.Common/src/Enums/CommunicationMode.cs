/*
 * Communication channels numbered from zero in declared order.
 */
namespace Zenlatro.Common.Enums
{
    public enum CommunicationMode
    {
        AzureCommunicationService,
        Twilio,
        Firebase,
        Teams
    }
}
