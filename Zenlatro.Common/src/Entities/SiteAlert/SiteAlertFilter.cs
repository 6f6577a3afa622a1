/*
 * Describes one page of a site-alert search: site, status, display mode, author, title, keyword
 * and date-range criteria, plus the languages for translated text. The constructor normalizes its
 * inputs. Validate then enforces the language id and clears the delivery and end date bounds
 * whenever a delivery window is chosen, so after validation the window and those bounds are never
 * both set. Date bounds are kept as strings, and the window is one of three lowercase words tested
 * by the IsDeliveryWindow methods.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.SiteAlert;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.SiteAlert
{
    public class SiteAlertFilter : PageFilter, IValidatable
    {
        public const string CreatedDateColumn = "CreatedDate";
        public const string DeliveryDateColumn = "DeliveryDate";
        public const string TitleColumn = "Title";
        public const string DeliveryWindowClosed = "closed";
        public const string DeliveryWindowOpen = "open";
        public const string DeliveryWindowPending = "pending";
        /// <summary>
        /// Default sort on the DeliveryDate column; the constructor does not apply it and passes on
        /// the orderBy it is given.
        /// </summary>
        public static OrderBy DefaultOrderBy = new OrderBy(DeliveryDateColumn, false);

        /// <summary>
        /// Filter on Alert widget on WS site where alerts may be shown on All sites OR specific sites
        /// 'alertSiteId': 
        ///       1) All sites where alert is supposed to show (use IsNullOrEmpty on AlertSites for shown At All Sites), OR
        ///       2) Specific site id's where alert is supposed to show (using HashSet as exm: ... "AlertSites": [{ "Id": "3d565315-9fad-462b-9364-372baec65ec0", "Name": "30"}]...")
        /// then
        ///       'alertSiteIdWebId' = SiteId of current (Workspace) site used to fetch items
        ///       IncludeShowOnAllSites should be true for Alert widget only.
        /// </summary>
        public bool IncludeShowOnAllSites { get; set; } = false;

        /// <summary>
        /// Open, Closed, Pending, OR leave as default: "" for not used 
        /// </summary>
        public string DeliveryWindow { get; set; } = "";

        public SiteAlertFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, string siteId,
                                 SiteAlertStatus status = SiteAlertStatus.All, string deliveryWindow="",
                                 string alertSiteIdWebId = null, bool? loginAlert = null, bool? bannerAlert = null,
                                 string deliveryDateStartUtc="", string deliveryDateEndUtc="",
                                 string messageEndDateStartUtc="", string messageEndDateEndUtc="",
                                 string createdDateStartUtc="", string createdDateEndUtc="",
                                 string title="", string authorId="", string authorDisplayName="", string keywords="",
                                 int langId = Constants.EnUS, int fallbackLangId = Constants.EnUS)
             : base(pageIndex, pageSize, null, orderBy)
        {
            // Page position is turned off here and again in Validate, so a value set in between
            // does not survive validation.
            SupportsPagePosition = false;
            SiteId = siteId;
            // Only a positive status is stored; any other value leaves Status null.
            if (status > 0)
            {
                Status = status;
            }

            AlertSiteIdWebId = alertSiteIdWebId;
            LoginAlert = loginAlert;
            BannerAlert = bannerAlert;

            Title = title;
            // An empty author id becomes null, and a display name is kept only when there is no
            // author id, so the two author criteria are never both set. Example: authorId "a1"
            // with name "N1" keeps only "a1".
            AuthorId = Validator.IsNullOrEmpty(authorId) ? null : authorId;
            AuthorDisplayName = (AuthorId != null || Validator.IsNullOrEmpty(authorDisplayName)) ? null : authorDisplayName;

            CreatedDateFrom = createdDateStartUtc;
            CreatedDateTo = createdDateEndUtc;
            DeliveryDateFrom = deliveryDateStartUtc;
            DeliveryDateTo = deliveryDateEndUtc;
            MessageEndDateTo = messageEndDateEndUtc;
            MessageEndDateFrom = messageEndDateStartUtc;

            DeliveryWindow = deliveryWindow;
            if (!Validator.IsNullOrEmpty(keywords))
            {
                // Splits on commas, trims each entry and removes duplicates: "x, y,x" becomes
                // {"x","y"}. An empty entry, as in "x,,y", stays as an empty keyword, and an empty
                // input leaves Keywords null.
                Keywords = keywords.Split(',').Select(k => k.Trim()).ToHashSet();
            }

            LanguageId = langId;
            FallbackLanguageId = fallbackLangId;
        }

        public string SiteId { get; set; }

        public string AlertSiteIdWebId { get; set; }

        public SiteAlertStatus? Status { get; set; }

        public bool? LoginAlert { get; set; }

        public bool? BannerAlert { get; set; }

        public string Title { get; set; }
        public string AuthorId { get; set; }

        public string AuthorDisplayName { get; set; }

        public string CreatedDateFrom { get; set; }

        public string CreatedDateTo { get; set; }

        public string DeliveryDateTo { get; set; }

        public string DeliveryDateFrom { get; set; }

        public string MessageEndDateTo { get; set; }

        public string MessageEndDateFrom { get; set; }

        public ISet<string> Keywords { get; set; }

        public int LanguageId { get; set; }
        public int FallbackLanguageId { get; set; }

        /// <summary>
        /// Hides the base method and has no default prefix; a call through a PageFilter-typed
        /// reference skips these checks.
        /// </summary>
        public new ValidationResponse Validate(string prefix)
        {

            SupportsPagePosition = false;

            var r = base.Validate(prefix);
            // A non-positive language id is reported as an error, while a non-positive fallback is
            // quietly set to the default.
            r.CheckIsTrue(LanguageId > 0, nameof(LanguageId), "Provide user's preferred language ID");
            
            if (FallbackLanguageId <= 0)
            {
                FallbackLanguageId = Constants.EnUS;
            }

            // Any non-empty window clears both the delivery and the end date ranges; the
            // created-date bounds are kept.
            if (!Validator.IsNullOrEmpty(DeliveryWindow))
            {
                // not interested in date filters
                MessageEndDateFrom = "";
                MessageEndDateTo = "";
                DeliveryDateFrom = "";
                DeliveryDateTo = "";
            }
            return r;
        }

        public bool IsDeliveryWindowOpen()
        {
            // The match is case-sensitive against the lowercase constant, so "Open" is not treated
            // as the open window; the same holds for the two methods below.
            return DeliveryWindow != null && DeliveryWindowOpen.Equals(DeliveryWindow);
        }

        public bool IsDeliveryWindowClosed()
        {
            return DeliveryWindow != null && DeliveryWindowClosed.Equals(DeliveryWindow);
        }

        public bool IsDeliveryWindowPending()
        {
            return DeliveryWindow != null && DeliveryWindowPending.Equals(DeliveryWindow);
        }

        public override string ToString()
        {
            return string.Format("{0}; SiteId = {1}; AuthorId = {2}; PageIndex = {3}", base.ToString(), SiteId, AuthorId, PageIndex);
        }
    }
}
