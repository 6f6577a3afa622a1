using System;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// All ServiceBus messages should derive from this base; contains QueueDeliveries to manage poison messages
    /// </summary>
    public class BaseQueueMessage
    {
        /// <summary>
        /// <para>Initial value is zero; incremented each time the message processing throws an exception (see ExceptionRetry and PoisonException)</para>
        /// <para>This value is serialized and so is "locked" in time; only valid while processing the message</para>
        /// </summary>
        public uint QueueDeliveries { get; set; } = 0;

        /// <summary>
        /// Can be used to uniquely id a message; all message classes must assign an initial value, e.g. Guid.NewGuid().ToString()
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Each new instance already carries a fresh Guid Id and zero QueueDeliveries, so derived
        /// constructors need not set them.
        /// </summary>
        public BaseQueueMessage()
        {
        }

        /// <summary>
        /// No default; stays null until the sender sets it.
        /// </summary>
        public string TenantId { get; set; }
    }
}
