using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Scheduler
{
    /// <summary>
    /// The ScheduledRequestCall wraps <seealso cref="ScheduledRequest"/> adding on environmental info, the request unique id,
    /// status, responses, and completion date.  The ScheduledRequestCall is the item passed when a <seealso cref="ScheduledRequest"/> is made.
    /// </summary>
    public class ScheduledRequestCall : IValidatable
    {
        /// <summary>
        /// This constructor is called by the JSON deserializer 
        /// </summary>
        [JsonConstructor]
        public ScheduledRequestCall() { } //NOSONAR -- standard required constructor for derived types

        /// <summary>
        /// Shallow copy: Request and Responses are shared with the source, so adding a response to
        /// the copy also changes the original.
        /// </summary>
        public ScheduledRequestCall(ScheduledRequestCall src)
        {
            TenantId = src.TenantId;
            SiteId = src.SiteId;
            Id = src.Id;
            Request = src.Request;
            Status = src.Status;
            Responses = src.Responses;
            CompletedDate = src.CompletedDate;
            QueueDeliveries = src.QueueDeliveries;
        }

        /// <summary>
        /// Allowed status values. Validate does not accept Processing, even though it is defined
        /// here.
        /// </summary>
        public const string StatusPending = "Pending";
        public const string StatusProcessing = "Processing";
        public const string StatusRetrying = "Retrying";
        public const string StatusCompleted = "Completed";
        public const string StatusFailed = "Failed";

        /// <summary>
        /// The current scheduled request owner/tenantId.
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        /// The current scheduled request owner's socialSpace/siteId.
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// Unique ID, GUID or anything unique is sufficient
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The request call attributes
        /// </summary>
        public ScheduledRequest Request { get; set; }

        /// <summary>
        /// Current processed status.
        /// </summary>
        public string Status { get; set; } = StatusPending;

        /// <summary>
        /// Responses from any calls if available
        /// </summary>
        public List<string> Responses { get; set; } = new List<string>();

        /// <summary>
        /// Completed processing date -- NULL until processed
        /// </summary>
        public DateTime? CompletedDate { get; set; }

        /// <summary>
        /// Number of times the message was sent to the queue -- a counter used to monitor queue delivery retries.
        /// </summary>
        public uint QueueDeliveries { get; set; } = 0;

        /// <summary>
        /// Validates the current ScheduledRequestCall object.
        /// </summary>
        /// <param name="prefix">The error message prefix incase additional error labels are needed for linking validations or
        /// clarification support.</param>
        /// <returns>ValidationResponse</returns>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();

            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            vr.CheckRequiredAndValid(prefix + nameof(Request), Request);

            // A missing status defaults to Pending. Any status outside Pending, Retrying,
            // Completed and Failed is an error.
            if (Validator.IsNullOrEmpty(Status))
            {
                Status = StatusPending;
            }
            else
            {
                vr.CheckIsTrue(StatusPending.Equals(Status) || StatusRetrying.Equals(Status) || StatusCompleted.Equals(Status) || StatusFailed.Equals(Status), prefix + nameof(Status), Status + " is not a supported Status");
            }

            if (Responses == null)
            {
                Responses = new List<string>();
            }

            // An id is given even when validation fails, because it is set after the checks
            // without looking at the result.
            if (string.IsNullOrEmpty(Id))
            {
                // GUID is simply a unique string ref
                Id = Guid.NewGuid().ToString();
            }

            return vr;
        }

        /// <summary>
        /// Adds a response.  Just lazy booting incase the responses collection is null.
        /// </summary>
        /// <param name="response">Response data</param>
        public void AddResponse(string response)
        {
            if (Responses == null)
            {
                Responses = new List<string>();
            }
            Responses.Add(response);
        }

        /// <summary>
        /// Determine if the request can be tried again.
        /// </summary>
        /// <param name="statusCode">The status code of the answer.</param>
        /// <returns>True if the request can be tried again.</returns>
        public bool CanTryAgain(int statusCode = -1)
        {
            // Each attempt adds one response, so the response count is the number of tries so far.
            int responseSize = Responses?.Count ?? 0;

            // The limit is MaxTries - 1 because the current attempt has not yet added its
            // response. With MaxTries 3, retries are allowed while fewer than 2 responses exist. A
            // status code of 0 or below skips the HTTP retry-code check. Request must not be null.
            return Request.IsHttpRequest ?
                responseSize < (Request.HttpRequest.MaxTries - 1) && (statusCode <= 0 || Request.HttpRequest.CanRetryErrorResponseCode(statusCode)) :
                responseSize < (Request.MethodRequest.MaxTries - 1);
        }

        public override string ToString()
        {
            return String.Format("{0}:{1}, {2}:{3}, {4}:{5}, {6}:{7}", nameof(TenantId), TenantId, nameof(SiteId), SiteId, nameof(Id), Id, nameof(Request), Request);
        }
    }
}
