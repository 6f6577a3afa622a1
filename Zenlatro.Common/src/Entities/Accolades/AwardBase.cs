/*
 * Defines the award kind of accolade, adding a page layout, a lifecycle status, a nomination
 * window, review role IDs and reviewer notification settings. Validate runs the base accolade
 * checks and fills in a 30-day inclusive window starting now when none is set. On success it
 * recomputes Status with ResolveDynamicStatus, and the copy constructor does the same. A stored
 * Scheduled or Running status is therefore refreshed against the clock whenever an award is copied
 * or validated.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Accolades;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Accolades
{
    [DataContract]
    public class AwardBase : Accolade, IValidatable
    {
        public AwardBase()
        { }

        public AwardBase(AwardBase src)
             : base(src)
        {
            this.Layout = src.Layout;
            // Status is recomputed from src's range rather than copied, so the copy can differ
            // from src once the current time has moved relative to that range.
            this.Status = ResolveDynamicStatus(src.Status, src.NominationDateRange);
            this.NominationDateRange = src.NominationDateRange;
            this.Reviews = src.Reviews;
            this.ReviewerNotification = src.ReviewerNotification;
        }

        [IgnoreDataMember, JsonIgnore]
        public override string Type => TypeAward;

        [DataMember]
        public PageLayout Layout { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public AwardStatus Status { get; set; } = AwardStatus.Draft;

        /// <summary>
        /// Derived from Status alone; it is emitted by the data-contract serializer but excluded
        /// from JSON.
        /// </summary>
        [DataMember, JsonIgnore]
        public bool IsActive
        {
            get { return AwardStatus.Running == this.Status; }
        }

        [DataMember]
        public DateRange NominationDateRange { get; set; }

        [DataMember]
        public List<string> Reviews { get; set; }

        [DataMember]
        public AwardReviewNotification ReviewerNotification { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public bool SendWinnerNotification { get; set; } = false;

        /// <summary>
        /// Replaces the layout, nomination window, reviews and notification settings; Status and
        /// SendWinnerNotification are left unchanged.
        /// </summary>
        public void Update(AwardBase update)
        {
            base.Update(update);

            this.NominationDateRange = update.NominationDateRange;
            this.Layout = update.Layout;
            this.Reviews = update.Reviews;
            this.ReviewerNotification = update.ReviewerNotification;
        }
        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse response = base.Validate(prefix);

            // required values
            response.CheckRequired(prefix + "Status", Status);

            if (NominationDateRange == null)
            {
                // A missing window is filled with a default instead of being reported as an error.
                NominationDateRange = new DateRange(DateTime.UtcNow, DateTime.UtcNow.AddDays(30)) { Settings = DateRangeSettings.Inclusive };
            } else
            {
                response.CheckValid(prefix + "NominationDateRange", this.NominationDateRange);
            }
            
            if (this.ReviewerNotification != null)
            {
                response.CheckValid(prefix + "ReviewerNotification", this.ReviewerNotification);
            }

            if (!response.IsError())
            {
                this.Status = AwardBase.ResolveDynamicStatus(this.Status, this.NominationDateRange);
            }
   
            return response;
        }

        public static AwardStatus ResolveDynamicStatus(AwardStatus status, DateRange dr)
        {
            AwardStatus ret = status;

            // Only Scheduled and Running follow the clock; Draft, any other status, or a null
            // range are returned unchanged. Example: Running with a range that compares as
            // positive against now becomes Scheduled, and a negative result gives WinnerSelection.
            if (dr != null && (status == AwardStatus.Scheduled || status == AwardStatus.Running))
            {
                int comparisonResult = dr.Compare(DateTime.UtcNow);

                if (comparisonResult < 0)
                {
                    ret = AwardStatus.WinnerSelection;
                }
                else if (comparisonResult == 0)
                {
                    ret = AwardStatus.Running; // within the range
                }
                else
                {
                    ret = AwardStatus.Scheduled;
                }
            }

            return ret;
        }

    }
}
