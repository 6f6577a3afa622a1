/*
 * Records the progress of a long-running task: start and completion times, item counters, and
 * capped lists of error, warning and info messages, plus several text renderings of that state.
 * Message lists stay null until the first Add call creates them, so readers check for null.
 * Completion is a single step, MarkCompleted, which sets CompletedDate; IsCompleted, ElapsedTimeMs
 * and the generated Status all read from it. Private setters marked JsonProperty let Json.NET
 * restore those values from stored JSON.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zenlatro.Common.Entities
{
    public class TaskState : IIdName
    {
        [JsonProperty]
        public DateTime StartDate { get; private set; } = DateTime.UtcNow;

        /// <summary>
        /// Caps on how many messages each list keeps; once a list holds that many, further Add
        /// calls are dropped silently, and a cap of 0 keeps none.
        /// </summary>
        public uint MaxErrors { get; set; } = 10;
        public uint MaxWarnings { get; set; } = 10;
        public uint MaxInfos { get; set; } = 10;
        public int ProcessedCount { get; set; } = 0;
        public int SkipCount { get; set; } = 0;
        public int ItemCount { get; set; } = 0;
        public uint QueueDeliveries { get; set; } = 0;

        // Needed for deserialize...
        [JsonConstructor]
        public TaskState() { }

        public TaskState(string id, string name, String submittedBy = "")
        {
            this.Id = id;
            this.Name = name;
            this.SubmittedBy = submittedBy;
        }

        [JsonProperty]
        public string SubmittedBy { get; private set; }

        [JsonProperty]
        public DateTime? CompletedDate { get; private set; }

        /// <summary>
        /// Measured up to CompletedDate, or up to now while the task runs, so successive reads of
        /// an unfinished task grow; it has no setter and is recomputed rather than read back from
        /// JSON.
        /// </summary>
        [JsonProperty]
        public double ElapsedTimeMs { get { return (CompletedDate ?? DateTime.UtcNow).Subtract(StartDate).TotalMilliseconds; } }

        public bool IsCompleted { get { return CompletedDate != null; } }

        [JsonProperty]
        public List<string> Errors { get; private set; }
        [JsonProperty]
        public List<string> Warnings { get; private set; }
        [JsonProperty]
        public List<string> Infos { get; private set; }

        private string _status;
        /// <summary>
        /// An explicitly set status wins; otherwise the text is generated, e.g. ProcessedCount 5,
        /// ItemCount 20 and one stored error give "In Progress: 5 out of 20 items processed; 1
        /// errors.", and ItemCount 0 drops the "out of" part. The error figure counts only stored
        /// messages, so it stops at MaxErrors.
        /// </summary>
        public string Status {
            get {
                return _status ?? String.Format("{0}: {1}{2} items processed; {3} errors.",
                                        IsCompleted ? "Completed" : "In Progress",
                                        ProcessedCount,
                                        ItemCount > 0 ? " out of " + ItemCount : "",
                                        Errors?.Count ?? 0
                    );
           }
            set { _status = value; }
        }
        public string Data { get; set; }

        [JsonProperty]
        public string Id { get; protected set; }

        [JsonProperty]
        public string Name { get; private set; }

        /// <summary>
        /// Passing a null status clears any earlier explicit status, so Status goes back to the
        /// generated completed text.
        /// </summary>
        public virtual void MarkCompleted(String status = null)
        {
            CompletedDate = DateTime.UtcNow;
            Status = status;
        }

        /// <summary>
        /// Unlike warnings and infos, errors are also deduplicated: an exact repeat of a stored
        /// message is ignored and does not use up the cap.
        /// </summary>
        public void AddError(string error)
        {
            // make sure list is initialized...
            if (this.Errors == null)
                this.Errors = new List<String>();

            // make sure thresholds aren't broken and only add unique messages...
            if (this.Errors.Count < MaxErrors && !this.Errors.Contains(error))
            {
                this.Errors.Add(error);
            }
        }

        public int ErrorCount() { return this.Errors == null ? 0 : Errors.Count; }

        public void AddWarning(string warning)
        {
            // make sure list is initialized...
            if (this.Warnings == null)
                this.Warnings = new List<String>();

            // make sure thresholds aren't broken...
            if (this.Warnings.Count < MaxWarnings)
            {
                this.Warnings.Add(warning);
            }
        }

        public void AddInfo(string info)
        {
            // make sure list is initialized...
            if (this.Infos == null)
                this.Infos = new List<String>();

            // make sure thresholds aren't broken...
            if (this.Infos.Count < MaxInfos)
            {
                this.Infos.Add(info);
            }
        }

        /// <summary>
        /// Whole minutes above 60000 ms, otherwise seconds, both rounded by the N0 format: 45000 ms
        /// gives "45 seconds", exactly 60000 ms gives "60 seconds" and 180000 ms gives "3 minutes".
        /// </summary>
        public String FormatElapsedTime()
        {
            var duration = ElapsedTimeMs;
            return duration > 60000 ? String.Format("{0:N0} minutes", duration / 60000) : String.Format("{0:N0} seconds", duration / 1000);
        }

        public string BuildMessage()
        {
            // Starts with the counts line, then appends the Info, Errors and Warnings sections in
            // that order, each only when its list has entries.
            string message = String.Format("{0}{1} items processed\n", ProcessedCount, ItemCount > 0 ? " out of " + ItemCount : "");

            if (!Validator.IsNullOrEmpty(Infos))
            {
                message += "Info:\n" + String.Join("\n", Infos);
            }

            if (this.ErrorCount() > 0)
            {
                message += "Errors:\n" + String.Join("\n", Errors);
            }

            if (!Validator.IsNullOrEmpty(Warnings))
            {
                message += "Warnings:\n" + String.Join("\n", Warnings);
            }

            return message;
        }

        /// <summary>
        /// Returns null for null or empty JSON instead of calling the deserializer.
        /// </summary>
        public static TaskState ValueOf(string json)
        {
            if (string.IsNullOrEmpty(json))
                return null;

            return JsonConvert.DeserializeObject<TaskState>(json);
        }

        public override string ToString()
        {
            // Uses "Name: value, " for each entry, so the text ends with a trailing ", ".
            return ToString("", ": ", "", ", ", ", ");
        }

        /// <summary>
        /// Labels and values are wrapped in the given prefixes and suffixes; completion fields
        /// appear only once completed, and each message list appears with its cap only when it has
        /// entries, joined with multivalueSuffix.
        /// </summary>
        public String ToString(String labelPrefix, String labelSuffix, String valuePrefix, String valueSuffix, String multivalueSuffix)
        {
            StringBuilder sb = new StringBuilder();
            sb
            .Append(labelPrefix).Append("Name").Append(labelSuffix).Append(valuePrefix).Append(Name).Append(valueSuffix)
            .Append(labelPrefix).Append("Status").Append(labelSuffix).Append(valuePrefix).Append(Status).Append(valueSuffix)
            .Append(labelPrefix).Append("SubmittedBy").Append(labelSuffix).Append(valuePrefix).Append(SubmittedBy).Append(valueSuffix)
            .Append(labelPrefix).Append("Data").Append(labelSuffix).Append(valuePrefix).Append(Data).Append(valueSuffix)
            .Append(labelPrefix).Append("ProcessedCount").Append(labelSuffix).Append(valuePrefix).Append(ProcessedCount).Append(valueSuffix)
            .Append(labelPrefix).Append("ItemCount").Append(labelSuffix).Append(valuePrefix).Append(ItemCount).Append(valueSuffix)
            .Append(labelPrefix).Append("StartDate").Append(labelSuffix).Append(valuePrefix).Append(StartDate).Append(valueSuffix);

            if (this.IsCompleted)
            {
                sb.Append(labelPrefix).Append("CompletedDate").Append(labelSuffix).Append(valuePrefix).Append(CompletedDate).Append(valueSuffix)
                  .Append(labelPrefix).Append("ElapsedTime").Append(labelSuffix).Append(valuePrefix).Append(FormatElapsedTime()).Append(valueSuffix);
            }

            if (!Validator.IsNullOrEmpty(Infos))
            {
                sb.Append(labelPrefix).Append("MaxInfos").Append(labelSuffix).Append(valuePrefix).Append(MaxInfos).Append(valueSuffix)
                  .Append(labelPrefix).Append("Infos").Append(labelSuffix).Append(valuePrefix).Append(String.Join(multivalueSuffix, Infos)).Append(valueSuffix);
            }

            if (!Validator.IsNullOrEmpty(Warnings))
            {
                sb.Append(labelPrefix).Append("MaxWarnings").Append(labelSuffix).Append(valuePrefix).Append(MaxWarnings).Append(valueSuffix)
                  .Append(labelPrefix).Append("Warnings").Append(labelSuffix).Append(valuePrefix).Append(String.Join(multivalueSuffix, Warnings)).Append(valueSuffix);
            }

            if (!Validator.IsNullOrEmpty(Errors))
            {
                sb.Append(labelPrefix).Append("MaxErrors").Append(labelSuffix).Append(valuePrefix).Append(MaxErrors).Append(valueSuffix)
                  .Append(labelPrefix).Append("Errors").Append(labelSuffix).Append(valuePrefix).Append(String.Join(multivalueSuffix, Errors)).Append(valueSuffix);
            }

            return sb.ToString();
        }

        public string BuildSummary()
        {
            // E.g. a completed task named Import with 5 processed items over 180000 ms gives
            // "Import Completed: 5 items processed; 0 errors. in 3 minutes".
            return Name + " " + Status + " in " + FormatElapsedTime();
        }
    }
}
