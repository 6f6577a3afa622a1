/*
 * Paged query for the workflow items in one site's list, narrowed by statuses, title, people, date
 * range, language and master id. Defaults are page 1, size 10, sorted on ModifiedDate.
 * UsesDateRangeFilter tells callers whether date criteria apply. Validate both checks the filter
 * and rewrites the people filters.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ContentWorkflow
{
    /// <summary>
    /// This filter offers a list of all the pages by default or, optionally, a list of items on a specific site
    /// using a list of statuses.
    /// </summary>
    public class ContentWorkflowItemsFilter : PageFilter, IValidatable
    {
        /// <summary>
        /// Used only by the parameterless constructor; the full constructor's default
        /// "ModifiedDate|true" names the same sort.
        /// </summary>
        public static OrderBy DefaultOrderBy = new OrderBy("ModifiedDate", true);

        /// <summary>
        /// 0 means no master id was given; ApplyMasterReview stays null unless passed in.
        /// </summary>
        public int MasterId { get; set; } = 0;
        public ContentWorkflowItemsFilter() : base(pageIndex: 1, pageSize: 10, orderBy: DefaultOrderBy)
        {
            SupportsPagePosition = false;
        }


        /// <summary>
        /// languageId defaults to 0. The date bounds are kept as strings and are not parsed here.
        /// </summary>
        public ContentWorkflowItemsFilter(ushort pageIndex, ushort pageSize, string customerSiteId, string listId = "", int languageId = default, string orderBy = "ModifiedDate|true",
            ISet<string> statuses = null,
            string itemTitle = null,
            string dateStartUtc = null, string dateEndUtc = null, ISet<string> dateCols = null,
            string createdBy = null, string modifiedBy = null, string editedBy = null,
            int masterId = 0, bool? applyMasterReview = null)

            : base(pageIndex: pageIndex, pageSize: pageSize, orderBy: new OrderBy(orderBy))
        {
            this.CustomerSiteId = customerSiteId;
            this.ListId = listId;
            this.LanguageId = languageId;
            this.Statuses = statuses;
            this.ItemTitle = itemTitle;
            this.DateStartUtc = dateStartUtc;
            this.DateEndUtc = dateEndUtc;
            this.DateCols = dateCols;
            this.CreatedBy = createdBy;
            this.ModifiedBy = modifiedBy;
            this.EditedBy = editedBy;
            this.SupportsPagePosition = false;
            this.MasterId = masterId;
            this.ApplyMasterReview = applyMasterReview;
        }

        public string CustomerSiteId { get; set; }
        public string ListId { get; set; }
        public ISet<string> Statuses { get; set; }
        public string ItemTitle { get; set; }

        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public string EditedBy { get; set; }
        public int LanguageId { get; set; }

        public string DateStartUtc { get; set; }
        public string DateEndUtc { get; set; }
        public ISet<string> DateCols { get; set; }

        public bool? ApplyMasterReview { get; set; }

        /// <summary>
        /// Both a non-empty column set and at least one bound are needed. Example: DateCols
        /// {"ModifiedDate"} with only DateEndUtc set gives true; null DateCols gives false even
        /// with both bounds set.
        /// </summary>
        public bool UsesDateRangeFilter()
        {
            if (Validator.IsNullOrEmpty(this.DateCols))
            {
                return false;
            }

            return (!Validator.IsNullOrEmpty(this.DateStartUtc) || !Validator.IsNullOrEmpty(this.DateEndUtc));
        }

        public ValidationResponse Validate(string prefix = "")
        {
            var result = base.Validate(prefix);

            result.CheckRequired("CustomerSiteId", this.CustomerSiteId);
            result.CheckRequired("ListId", this.ListId);

            // EditedBy replaces the created-by and modified-by filters: once it is set they are
            // cleared, so read those properties only before calling Validate.
            if (!Validator.IsNullOrEmpty(EditedBy))
            {
                CreatedBy = null;
                ModifiedBy = null;
            }

            return result;
        }

        /// <summary>
        /// Only site and list appear; the other criteria are not shown.
        /// </summary>
        public override string ToString() => $"CustomerSiteId: {this.CustomerSiteId}, ListId: {this.ListId}";
    }
}
