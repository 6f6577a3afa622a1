/*
 * Communication outcomes, with Failed at zero as the default value.
 */
namespace Zenlatro.Common.Enums
{
    public enum CommunicationStatus
    {
        Failed,
        Sent,
        DeliverySuccess,
        DeliveryFailed
    }
}
