/*
 * Models an award campaign: its translated name and descriptions, the award it grants, its owners,
 * its nomination and reviewer settings, and an optional notice sent to winners. Validate both
 * checks and normalises the input: it upper-cases Id and clears the notification fields when
 * notifications are off. Update merges an edited copy into the stored one. It refuses changes to
 * Id or AwardId and routes activation changes through SetIsActive, which stamps the matching date.
 * IsOwner reports whether a user id appears among Owners.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.Awards
{
    public class Campaign : IValidatable
    {
        public string Id { get; set; }
        public TextTranslations Name { get; set; }
        public Dictionary<string, TextTranslations> Descriptions { get; set; }
        public string AwardId { get; set; }
        public bool IsActive { get; set; }
        //user who can edit the campaign, not the employee field
        public ISet<UserBase> Owners { get; set; }
        public PunchClockEntry LastModified { get; set; }
        public DateTime? LastActivatedDate { get; set; }
        public DateTime? LastDeactivatedDate { get; set; }
        public string NominationProcessId { get; set; }
        //we expect a minimum of 1 in a campaign but we don't need to enforce that here
        public List<string> ReviewerRoleIds { get; set; }
        public Dictionary<string, TextTranslations> NomineeExtendedProperties { get; set; }
        public bool TrackUserAwards { get; set; }
        public bool SendNotificationToWinners { get; set; }
        public TextTranslations WinnerNotificationTitle { get; set; }
        public TextTranslations WinnerNotificationMessage { get; set; }
        public string WinnerNotificationUrl { get; set; }

        [JsonConstructor]
        public Campaign()
        {
        }

        /// <summary>
        /// This is a shallow copy. Owners, Descriptions, ReviewerRoleIds and
        /// NomineeExtendedProperties are the same collection instances as in src, so changing one
        /// instance's collection changes the other's.
        /// </summary>
        public Campaign(Campaign src)
        {
            Id = src.Id;
            Name = src.Name;
            Descriptions = src.Descriptions;
            AwardId = src.AwardId;
            IsActive = src.IsActive;
            TrackUserAwards = src.TrackUserAwards;
            Owners = src.Owners;
            LastModified = src.LastModified;
            LastActivatedDate = src.LastActivatedDate;
            LastDeactivatedDate = src.LastDeactivatedDate;
            NominationProcessId = src.NominationProcessId;
            ReviewerRoleIds = src.ReviewerRoleIds;
            NomineeExtendedProperties = src.NomineeExtendedProperties;
            SendNotificationToWinners = src.SendNotificationToWinners;
            WinnerNotificationMessage = src.WinnerNotificationMessage;
            WinnerNotificationTitle = src.WinnerNotificationTitle;
            WinnerNotificationUrl = src.WinnerNotificationUrl;
        }

        public ValidationResponse Validate(string prefix)
        {
            var vr = new ValidationResponse();

            // Only an Id that passes CheckIsWord (called with a limit of 30) is upper-cased and
            // has its Name checked, so a bad Id also skips the Name check. Upper-casing runs
            // before the reserved-word test, so "import" is rejected too.
            if (vr.CheckIsWord($"{prefix}Id", Id, 30))
            {
                Id = Id.ToUpper();
                vr.CheckIsFalse("IMPORT".Equals(Id), "Id", "IMPORT is a reserved word and can't be used as the campaign ID");

                vr.CheckRequiredAndValid($"{prefix}Name", Name);
            }
            // Descriptions may be absent. Each entry is checked on its own, with its key in the
            // error name: for example, prefix "c." and key "fr" give "c.Descriptions(fr)".
            if (Descriptions != null)
            {
                foreach (var description in Descriptions)
                {
                    vr.CheckValid($"{prefix}Descriptions({description.Key})", description.Value);
                }
            }
            vr.CheckRequired($"{prefix}AwardId", AwardId);
            vr.CheckRequired($"{prefix}OwnerIds", Owners);
            vr.CheckRequired($"{prefix}NominationProcessId", NominationProcessId);
            // When SendNotificationToWinners is false, all three notification fields are set to
            // null, so validating changes the object. WinnerNotificationUrl is never required,
            // even when notifications are on.
            if (SendNotificationToWinners)
            {
                vr.CheckRequired($"{prefix}WinnerNotificationTitle", WinnerNotificationTitle);
                vr.CheckRequired($"{prefix}WinnerNotificationMessage", WinnerNotificationMessage);
            }
            else
            {
                WinnerNotificationTitle = null;
                WinnerNotificationMessage = null;
                WinnerNotificationUrl = null;
            }
            return vr;
        }

        /// <summary>
        /// Id and AwardId are asserted equal before any field is assigned. LastModified, the
        /// activation dates, NominationProcessId, ReviewerRoleIds and NomineeExtendedProperties
        /// keep their current values.
        /// </summary>
        public void Update(Campaign newC)
        {
            Validator.AssertIsTrue(Id == newC.Id, "Id", "can't be updated");
            Validator.AssertIsTrue(AwardId == newC.AwardId, "Award", "can't be updated");

            Name = newC.Name;
            Descriptions = newC.Descriptions;
            Owners = newC.Owners;
            TrackUserAwards = newC.TrackUserAwards;
            SendNotificationToWinners = newC.SendNotificationToWinners;
            WinnerNotificationMessage = newC.WinnerNotificationMessage;
            WinnerNotificationTitle = newC.WinnerNotificationTitle;
            WinnerNotificationUrl = newC.WinnerNotificationUrl;

            // SetIsActive is called only when the flag actually changes, so an edit that leaves
            // IsActive as it was keeps both activation timestamps.
            if (newC.IsActive != IsActive)
            {
                SetIsActive(newC.IsActive);
            }
        }

        /// <summary>
        /// Stamps the current UTC time on LastActivatedDate or LastDeactivatedDate to match the new
        /// flag. The other date keeps its earlier value.
        /// </summary>
        public void SetIsActive(bool isActive)
        {
            IsActive = isActive;
            if (IsActive)
            {
                LastActivatedDate = DateTime.UtcNow;
            }
            else
            {
                LastDeactivatedDate = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Returns false when Owners or userId is null or empty. Otherwise it compares each owner's
        /// Id with userId using case-sensitive string Equals.
        /// </summary>
        public bool IsOwner(String userId)
        {
            return (!Validator.IsNullOrEmpty(Owners) && !Validator.IsNullOrEmpty(userId) && Owners.FirstOrDefault(o => o.Id.Equals(userId)) != null);
        }

        public override string ToString()
        {
            return Id;
        }
    }
}
