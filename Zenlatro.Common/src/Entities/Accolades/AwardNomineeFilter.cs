/*
 * Filters one award's nominees a page at a time. The date range can be a real Id or the keywords
 * "current" and "past", which UsesCurrentNominationDateRangeId and UsesPastNominationDateRangeId
 * detect. Validate requires an award and a customer, and it either clears the date range for
 * drafts or insists on a date range.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Accolades;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Accolades
{
    public class AwardNomineeFilter : PageFilter, IValidatable
    {
        public static OrderBy DefaultOrderBy = new OrderBy("Nominee.Name", true);
        public static string DefaultOrderByValue = "Nominee.Name|true";
        public static string NominationDateRangeIdCurrent = "current";
        public static string NominationDateRangeIdPast = "past";

        /// <summary>
        /// Defaults to page 1 with 20 items, ordered by Nominee.Name. DefaultOrderByValue holds the
        /// same ordering as a string.
        /// </summary>
        public AwardNomineeFilter() : base(1, 20, null, AwardNomineeFilter.DefaultOrderBy)
        {
            SupportsPagePosition = false;
        }

        public AwardNomineeFilter
            (AzureCustomerIdentifier customer, string awardId, string nomineeUserId, string nominationDateRangeId, int status, ushort pageIndex, ushort pageSize, OrderBy orderBy) 
        : base(pageIndex, pageSize, null, orderBy)
        {
            SupportsPagePosition = false;
            Customer = customer;
            AwardId = awardId;
            NomineeUserId = nomineeUserId;
            NominationDateRangeId = nominationDateRangeId;
            // A negative status means no status filter. Zero and above are cast straight to
            // AwardNominationStatus.
            if (0 <= status)
                Status = (AwardNominationStatus)status;
        }

        public AzureCustomerIdentifier Customer { get; set; }
        public string AwardId { get; set; }
        public string NomineeUserId { get; set; }
        public string NomineeId { get; set; }
        public AwardNominationStatus? Status { get; set; }
        public string NominationDateRangeId { get; set; }
        public string CurrentNominationDateRangeId { get; set; }
        public bool UsesCurrentNominationDateRangeId()
        {
            // An ordinal, case-sensitive match, so "Current" does not count as the keyword.
            return NominationDateRangeId != null && NominationDateRangeIdCurrent.Equals(NominationDateRangeId);
        }
        public bool UsesPastNominationDateRangeId()
        {
            return NominationDateRangeId != null && NominationDateRangeIdPast.Equals(NominationDateRangeId);
        }

        public bool ExcludeStatus { get; set; } = false;

        /// <summary>
        /// This hides PageFilter.Validate. Because the class lists IValidatable again, calls
        /// through that interface reach this version, while calls through a PageFilter reference
        /// run only the base checks.
        /// </summary>
        public new ValidationResponse Validate(string prefix)
        {
            ValidationResponse response = base.Validate(prefix);

            response.CheckRequired(nameof(AwardId), AwardId);
            response.CheckRequiredAndValid(nameof(Customer), Customer);

            // Drafts are not bound to any nomination round, so the range is cleared. In every
            // other case, either NominationDateRangeId or CurrentNominationDateRangeId must be
            // set; for example, a null Status with "current" passes.
            if (!ExcludeStatus && AwardNominationStatus.Draft == Status)
            {
                NominationDateRangeId = null;
            }
            else
            {
                response.CheckIsTrue(!string.IsNullOrEmpty(NominationDateRangeId) || !string.IsNullOrEmpty(CurrentNominationDateRangeId), nameof(NominationDateRangeId), "unsupported NominationDateRangeId");
            }

            return response;
        }

        public override string ToString()
        {
            return $"{base.ToString()}; Customer = {Customer}; AwardId = {AwardId}; Status = {Status}; NominationDateRangeId = {NominationDateRangeId}";
        }
    }
}
