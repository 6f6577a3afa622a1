/*
 * Queue message describing a background form-processing job and how its runs are paced. ValueOf
 * parses it from JSON, and Validate checks the identifiers, assigns an Id when one is missing and
 * clamps delay and batch size into range. GetAppMgrDomain reduces InterchangeUrl to a host name,
 * which FormSettings uses as its Domain.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;

namespace Zenlatro.Common.Entities.Forms
{
    public class FormEventQueueMessage : BaseQueueMessage, IValidatable
    {
        public const string AzureQueueName = "form-events";
        public const uint MinMessageDelaySecs = 60;
        public const uint MinIdleDelaySecs = 1800; // 30 minutes
        public const uint MaxMessageDelaySecs = 86400; // 1 day
        public const uint MinBatchSize = 1;
        public const uint MaxBatchSize = 100;

        public FormEventQueueMessage() : base() { }

        public new string CustomerId { get; set; }

        public string InterchangeUrl { get; set; }

        public string MessageId { get; set; }

        //backgroud processing options
        public uint BackgroundRequestTimeoutMs { get; set; } = 30000;//30 seconds
        public uint SubmissionsTrackerBatchSize { get; set; } = 1;
        public uint MessageDelaySecs { get; set; } = 120; //2 minutes;
        /// <summary>
        /// Derived from the current delay, so it doubles whatever Validate clamped: 120 gives 240
        /// seconds.
        /// </summary>
        public uint IdleMessageDelaySecs => MessageDelaySecs * 2;
        public ushort Tries { get; set; } = 0;
        public uint ErrorDelaySecs => 3600; //1 hour

        public string SharePointUrl { get; set; } //url completed

        /// <summary>
        /// Every call also replaces Id with a new GUID, so the message gets a new identity once its
        /// completed URL is recorded.
        /// </summary>
        public void SetSharePointUrl(string url)
        {
            SharePointUrl = url;
            this.Id = Guid.NewGuid().ToString();
        }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();

            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(CustomerId), CustomerId);
            vr.CheckRequired(prefix + nameof(InterchangeUrl), InterchangeUrl);
            vr.CheckRequired(prefix + nameof(MessageId), MessageId);

            // Id is filled in here rather than required, so validating changes the message.
            if (Id.IsNullOrEmpty())
            {
                Id = Guid.NewGuid().ToString();
            }

            // Clamps to between 60 and 86400 seconds and between 1 and 100 items: a delay of 30
            // becomes 60, and a batch of 500 becomes 100.
            MessageDelaySecs = Math.Max(MinMessageDelaySecs, Math.Min(MessageDelaySecs, MaxMessageDelaySecs));
            SubmissionsTrackerBatchSize = Math.Max(MinBatchSize, Math.Min(SubmissionsTrackerBatchSize, MaxBatchSize));

            return vr;
        }

        public string GetAppMgrDomain()
        {
            if (string.IsNullOrEmpty(InterchangeUrl))
            {
                return string.Empty;
            }
            // An absolute URL gives its host name; a relative or malformed one makes the Uri
            // constructor throw, and the method returns an empty string.
            try
            {
                var interchangeUri = new Uri(InterchangeUrl);
                return interchangeUri.DnsSafeHost;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static FormEventQueueMessage ValueOf(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return null;
            }

            // Malformed JSON makes JsonConvert throw; only a null or empty input is turned into
            // null.
            return JsonConvert.DeserializeObject<FormEventQueueMessage>(message);
        }

        public override string ToString()
        {
            return string.Format("InterchangeUrl:{0}, TenantId:{1}, BackgroundRequestTimeoutMs:{2}, SubmissionsTrackerBatchSize:{3}, SharePointUrl:{4}, MessageId:{5}",
                    InterchangeUrl, TenantId, BackgroundRequestTimeoutMs, SubmissionsTrackerBatchSize, SharePointUrl, Id);
        }
    }
}
