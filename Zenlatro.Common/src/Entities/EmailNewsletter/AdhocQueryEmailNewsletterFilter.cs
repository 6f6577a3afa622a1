/*
 * Newsletter query whose constructor blanks title, review flag and fallback language, and whose
 * Validate swaps the base checks for clamping; interface calls reach this Validate because the
 * class lists IValidatable again.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.EmailNewsletter
{
    /// <summary>
    /// Adhoc data query
    /// </summary>
    public class AdhocQueryEmailNewsletterFilter : EmailNewsletterFilter, IValidatable
    {
        public AdhocQueryEmailNewsletterFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, string siteId, string processId = "",
            Enums.EmailNewsletter.NewsletterStatus status = Enums.EmailNewsletter.NewsletterStatus.Any,
            string statusDateStartUtc = "", string statusDateEndUtc = "",
            string createdDateStartUtc = "", string createdDateEndUtc = "",
            string authorId = "", string authorDisplayName = "",
            string keywords = "", int langId = 0)
            : base(pageIndex, pageSize, orderBy, siteId, processId, status, statusDateStartUtc, statusDateEndUtc, createdDateStartUtc, createdDateEndUtc, "", authorId, authorDisplayName, keywords, false, langId, 0) { }

        /// <summary>
        /// Skips base validation, so the language and CanReview rules never apply and the fallback
        /// language stays 0. Example: PageIndex 0 becomes 1 and PageSize 500 becomes 300, and only
        /// a missing SiteId is reported.
        /// </summary>
        public new ValidationResponse Validate(string prefix)
        {
            SupportsPagePosition = false;

            if (PageIndex < 1)
            {
                PageIndex = 1;
            }

            if (PageSize < 0)
            {
                PageSize = 1;
            }
            else if (PageSize > 300)
            {
                PageSize = 300;
            }

            if (OrderBy == null)
            {
                OrderBy = new OrderBy("id", true);
            }

            ValidationResponse vr = new ValidationResponse();
            vr.CheckRequired(nameof(SiteId), SiteId);
            return vr;
        }
    }
}
