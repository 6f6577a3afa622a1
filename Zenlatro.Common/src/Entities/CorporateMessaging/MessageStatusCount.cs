/*
 * Pairs a MessageStatus value with an unsigned total kept for that status.
 */
using Zenlatro.Common.Enums.CorporateMessaging;

namespace Zenlatro.Common.Entities.CorporateMessaging
{
    public class MessageStatusCount
    {
        public MessageStatus Status { get; set; }
        public uint Total { get; set; }
    }
}
