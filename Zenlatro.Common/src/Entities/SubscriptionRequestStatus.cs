using System;
namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Plain settable state with no validation. Each timestamp is set independently of its flag, so
    /// a flag can be true while its time is still DateTime.MinValue; treat MinValue as "never run".
    /// [Serializable] lets binary and SOAP serializers persist every field.
    /// </summary>
    [Serializable]
    public class SubscriptionRequestStatus
    {
        /// <summary>
        /// Get or sets status for sync group
        /// </summary>
        public bool SyncGroup { get; set; } = false;

        /// <summary>
        /// Gets or sets last updated datetime for sync group
        /// </summary>
        public DateTime SyncGroupUpdatedOn { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Gets or sets status for sync user
        /// </summary>
        public bool SyncUser { get; set; } = false;

        /// <summary>
        /// Gets or sets last updated datetime for sync user
        /// </summary>
        public DateTime SyncUserUpdatedOn { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Gets or sets status for search index
        /// </summary>
        public bool SearchIndex { get; set; } = false;

        /// <summary>
        /// Gets or sets status for Persona query fields
        /// </summary>
        public bool PersonaQueryFields { get; set; } = false;
    }
}
