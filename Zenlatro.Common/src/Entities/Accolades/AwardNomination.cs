/*
 * Models a nomination of a user for an award, plus a small status-change record.
 * AwardNominationBase holds the nomination ID, date, nominator and justification. AwardNomination
 * adds the award ID, nominee and status, and can be built from a submitted task's property values
 * by mapping prefixed names onto nominator and nominee fields. Its Validate generates a nomination
 * ID before running the base checks, rolls that ID back if any check fails, and rejects a
 * nominator nominating themselves.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Common.Enums.Accolades;
using System.Runtime.Serialization;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Entities.TeamProcess;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.ActivityStreams;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Accolades
{
    [DataContract]
    public class AwardNominationBase : IValidatable
    {
        public AwardNominationBase() { }

        public AwardNominationBase(AwardNominationBase src)
        {
            this.NominationId = src.NominationId;
            this.NominatedDate = src.NominatedDate;
            this.Nominator = src.Nominator;
            this.Justification = src.Justification;
        }

        [DataMember]
        public string NominationId { get; set; }

        [DataMember]
        public DateTime NominatedDate { get; set; }

        [DataMember]
        public UserBase Nominator { get; set; }

        [DataMember]
        public MultilingualText Justification { get; set; }

        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse response = new ValidationResponse();

            // required values
            response.CheckRequiredAndValid(prefix + ".Nominator", this.Nominator);
            response.CheckRequiredAndValid(prefix + ".Justification", this.Justification);
            response.CheckRequired(prefix + ".NominationId", this.NominationId, false);

            return response;
        }

        public override string ToString()
        {
            return $"NominationId = {this.NominationId}, Nominator = {this.Nominator?.Name}";
        }

    }

    public class AwardNomination : AwardNominationBase, IValidatable
    {
        /// <summary>
        /// New nominations start as Submitted; the constructor that copies only an
        /// AwardNominationBase does not set Status, leaving it at the enum's default value.
        /// </summary>
        public AwardNomination()
        {
            this.Status = AwardNominationStatus.Submitted;
        }

        public AwardNomination(AwardNominationBase src)
                : base(src)
        { }

        public AwardNomination(AwardNomination src)
            :base(src)
        {
            this.AwardId = src.AwardId;
            this.Nominee = src.Nominee;
            this.Status = src.Status;
        }

        public AwardNomination(string awardId, string nominationId, UserBase nominator, StartUserTaskActions nomination, string reviewRoleId, int langId)
        {
            AwardId = awardId;
            NominationId = nominationId;
            NominatedDate = DateTime.UtcNow;
            Status = AwardNominationStatus.Submitted;

            // Form values are written into a new UserBase built from nominator, not into the
            // caller's instance.
            Nominator = new UserBase(nominator);
            Nominee = new UserBase();

            foreach (CustomPropertyValue pv in nomination.PropertyValues)
            {
                // An exception for one property, such as a null name or a repeated extension key,
                // is swallowed so only that property is skipped. Names are matched
                // case-sensitively, and unmatched names are ignored.
                try
                {
                    if (pv.Name.StartsWith("NOMINATOR_"))
                    {
                        PopulateUserProperty(Nominator, pv, "NOMINATOR_");
                    }
                    else if (pv.Name.Equals("NOMINEE"))
                    {
                        Nominee.Name = pv.Value;
                    }
                    else if (pv.Name.StartsWith("NOMINEE$"))
                    {
                        PopulateUserProperty(Nominee, pv, "NOMINEE$");
                    }
                    else if (pv.Name.Equals("JUSTIFICATION"))
                    {
                        Justification = new MultilingualText(langId, pv.Value);
                    }
                }
                catch
                { }
            }
        }

        [DataMember, JsonProperty(Order = 1)]
        public String AwardId { get; set; }

        [DataMember, JsonProperty(Order = 3)]
        public UserBase Nominee { get; set; }

        [DataMember, JsonProperty(Order = 4)]
        public AwardNominationStatus Status { get; set; }

        /// <summary>
        /// Declared with new and re-listed under IValidatable, so interface calls reach this
        /// version while calls through an AwardNominationBase reference run only the base checks.
        /// </summary>
        public new ValidationResponse Validate(string prefix)
        {
            string originalNominationId = this.NominationId;
            // The ID is generated first so the base NominationId required check passes for new
            // nominations.
            if (Validator.IsNullOrEmpty(this.NominationId, false))
            {
                this.NominationId = Guid.NewGuid().ToString();
            }

            ValidationResponse response = base.Validate(prefix);

            // required values
            response.CheckRequiredAndValid(prefix + "Nominee", this.Nominee);
            response.CheckRequired(prefix + "AwardId", this.AwardId, false);

            response.CheckRequiredAndValid(prefix + "Nominator", this.Nominator);

            // Nominator.Id is read only when every earlier check passed, since a missing Nominator
            // or Nominee would otherwise throw here.
            if (!response.IsError())
            {
                response.CheckIsFalse(this.Nominator.Id.Equals(this.Nominee.Id), "Nominee", "can't nominate yourself", ValidationStatus.FromHttpStatusCode(422));
            }
            else
            {
                // On failure the generated ID is discarded, so an invalid nomination keeps the ID
                // it came in with, possibly null.
                this.NominationId = originalNominationId;
            }

            return response;
        }

        public override string ToString()
        {
            return $"AwardId = {this.AwardId}, NominationId = {this.NominationId}, Nominee = {this.Nominee?.Name}, Nominator = {this.Nominator?.Name}";
        }

        private static void PopulateUserProperty(UserBase user, CustomPropertyValue pv, string propPrefix)
        {
            // Strips the prefix: "NOMINEE$MAIL" becomes "MAIL" and sets EmailAddress, while
            // "NOMINATOR_TEAM" becomes "TEAM" and lands in Extend.
            string propName = pv.Name.Substring(propPrefix.Length);

            switch (propName)
            {
                case "ID":
                case "OBJECTID":
                // Three names feed the same Id; whichever arrives first while Id is still null or
                // empty is kept, and an Id already present is never replaced.
                case "USERID": if (String.IsNullOrEmpty(user.Id)) { user.Id = pv.Value; }; break;
                case "USERPRINCIPALNAME": user.UserPrincipalName = pv.Value; break;
                case "MOBILPHONE": user.MobilePhoneNumber = pv.Value; break;
                case "MAIL": user.EmailAddress = pv.Value; break;
                default:
                    if (user.Extend == null)
                    {
                        user.Extend = new Dictionary<string, object>();
                    }
                    // Dictionary.Add throws on a repeated name; the caller's catch swallows it, so
                    // the first value wins.
                    user.Extend.Add(propName, pv.Value);
                    break;
            }
        }
    }

    [DataContract]
    public class AwardStatusChange
    {

        public AwardStatusChange()
        { }

        /// <summary>
        /// Pairs an award status with the PunchClockEntry describing the change.
        /// </summary>
        public AwardStatusChange(AwardStatus status, PunchClockEntry details)
        {
            this.Status = status;
            this.Details = details;
        }

        [DataMember, JsonProperty(Order = 1)]
        public AwardStatus Status { get; set; }

        [DataMember, JsonProperty(Order = 2)]
        public PunchClockEntry Details { get; set; }
    }
}
