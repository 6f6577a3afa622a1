using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Scheduler
{
    /// <summary>
    /// SHARED POJO: MUST match the Azure Queue Message step for workers and anything calling scheduled requests
    /// <para>
    /// Represents the values of the scheduled request call to block / delay task execution until
    /// the desired execution time.
    /// </para>
    /// </summary>
    public class ScheduledRequest : IValidatable
    {
        /// <summary>
        /// This constructor is called by the JSON deserializer 
        /// </summary>
        [JsonConstructor]
        public ScheduledRequest() { } //NOSONAR -- standard required constructor for derived types

        /// <summary>
        /// A null source gives an empty request scheduled for now. HttpRequest and MethodRequest
        /// are copied as new objects, but ProcessTask is shared with the source.
        /// </summary>
        public ScheduledRequest(ScheduledRequest sr)
        {
            Name = sr?.Name;
            Description = sr?.Description;
            SubmittedBy = sr?.SubmittedBy;
            ScheduledDate = sr?.ScheduledDate ?? DateTime.UtcNow;
            // Zero means the completed call is kept forever.
            ExpiresAfterCompletionSeconds = sr?.ExpiresAfterCompletionSeconds ?? 0;
            HttpRequest = sr?.HttpRequest == null ? null :  new RestCall(sr.HttpRequest);
            MethodRequest = sr?.MethodRequest == null ? null :  new MethodCall(sr.MethodRequest);
            UseProcessTaskWrapper = sr?.UseProcessTaskWrapper ?? false;
            ProcessTask = sr?.ProcessTask ?? null;
        }

        /// <summary>
        /// Name of the Scheduled Request. Meant to assist in request visibility and handling.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Description of the Scheduled Request. Meant to assist in request visibility and handling.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The user id the fired the original scheduled request
        /// </summary>
        public string SubmittedBy { get; set; }

        /// <summary>
        /// The target date time when the request should be called.
        /// </summary>
        public DateTime ScheduledDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Specifies the number of seconds a ScheduledRequestCall is stored from the time it was completed; 0 means it
        /// is stored forever
        /// </summary>
        public long ExpiresAfterCompletionSeconds { get; set; }

        /// <summary>
        /// A VERY SPECIFIC REST REQUEST OR METHOD REQUEST TO MAKE.  The task only requests once, it does not
        /// follow the normal REST Call behavior or requests and is not as flexible.  The call back uses all the
        /// relevant response values.
        /// </summary>
        public RestCall HttpRequest { get; set; }

        /// <summary>
        /// Make a method call
        /// </summary>
        public MethodCall MethodRequest { get; set; }

        /// <summary>
        /// Flag indicating whether the REST Call needs to be wrapped with additional ProcessTask parameters for
        /// callback support
        /// </summary>
        public bool UseProcessTaskWrapper { get; set; }

        /// <summary>
        /// Wrapper for ProcessTask fields
        /// </summary>
        public ProcessTaskWrapperData ProcessTask { get; set; }

        /// <summary>
        /// True only for HTTP requests. Otherwise MethodRequest is expected to be set.
        /// </summary>
        public bool IsHttpRequest { get => HttpRequest != null; }

        /// <summary>
        /// Validates the current ScheduledRequest object.
        /// </summary>
        /// <param name="prefix">The error message prefix incase additional error labels are needed for linking validations or
        /// clarification support.</param>
        /// <returns>ValidationResponse</returns>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();

            // Name is upper-cased only when it passes the word check. This means Equals and
            // GetHashCode compare names without regard to case.
            if (vr.CheckIsWord(prefix + nameof(Name), Name, 80))
            {
                Name = Name.ToUpper();
            }

            // A negative value becomes 0, which means kept forever.
            if (ExpiresAfterCompletionSeconds < 0)
            {
                ExpiresAfterCompletionSeconds = 0;
            }

            // Exactly one of HttpRequest or MethodRequest must be set. Setting both or neither
            // fails.
            vr.CheckIsTrue(HttpRequest != null ^ MethodRequest != null, $"{prefix}{nameof(HttpRequest)}", $"use either {nameof(HttpRequest)} or {nameof(MethodRequest)}; but not both");

            if (UseProcessTaskWrapper && ProcessTask == null)
            {
                // A wrapper is created when one is asked for but not supplied, so workers never
                // get a null ProcessTask.
                ProcessTask = new ProcessTaskWrapperData();
            }

            if (!vr.IsError())
            {
                // The exclusive-or check has passed at this point, so exactly one request is set
                // and the chosen branch never checks a null.
                if (HttpRequest != null)
                {
                    vr.CheckValid(prefix + nameof(HttpRequest), HttpRequest);
                }
                else
                {
                    vr.CheckValid(prefix + nameof(MethodRequest), MethodRequest);
                }
            }

            return vr;
        }
        
        public override string ToString()
        {
            return ToString("", ": ", "", ", ");
        }

        public string ToString(string labelPrefix, string labelSuffix, string valuePrefix, string valueSuffix)
        {
            return new System.Text.StringBuilder()
                .Append(labelPrefix).Append(nameof(Name)).Append(labelSuffix).Append(valuePrefix).Append(Name).Append(valueSuffix)
                .Append(labelPrefix).Append(nameof(SubmittedBy)).Append(labelSuffix).Append(valuePrefix).Append(SubmittedBy).Append(valueSuffix)
                .Append(labelPrefix).Append(nameof(ScheduledDate)).Append(labelSuffix).Append(valuePrefix).Append(ScheduledDate).Append(valueSuffix)
                .Append(labelPrefix).Append("Request").Append(labelSuffix).Append(valuePrefix).Append(IsHttpRequest ? HttpRequest.ToString() : MethodRequest?.ToString()).Append(valueSuffix)
                .Append(labelPrefix).Append(nameof(UseProcessTaskWrapper)).Append(labelSuffix).Append(valuePrefix).Append(UseProcessTaskWrapper).Append(valueSuffix)
                .ToString();
        }
        /// <summary>
        /// Requests are equal when their names are equal. Two unnamed requests compare "x" with
        /// "y", so they are never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is ScheduledRequest)) {
                return false;
            } else {
                return Equals((ScheduledRequest)obj);
            }
        }

        public bool Equals(ScheduledRequest sr)
        {
            return sr != null && Validator.Nvl(Name, "x").Equals(Validator.Nvl(sr.Name, "y"));
        }

        public override int GetHashCode()
        {
            // Uses the same name as Equals, so requests with equal names always get equal hash
            // codes.
            return Validator.Nvl(Name, "x").GetHashCode() + 3;
        }
    }
}
