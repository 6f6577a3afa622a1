using System;
using Zenlatro.Common.Entities.Rest;
using System.Collections.Generic;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.ContentWorkflow
{
    public class ContentIdentifier : IValidatable
    {
        // we need a string for these so we can make the value required in interfaces
        public const string StatusDraft = "Draft";
        public const string StatusRework = "Rework";
        public const string StatusReview = "Review";
        public const string StatusPublished = "Published";

        // ---------------------------------------------------------
        // status stuff; need the master values to be the common properties for everything reviewable

        public string Status { get; set; } = StatusDraft;
        public int MasterId { get; set; } = 0;
        public bool ApplyMasterReview { get; set; } = false;

        // -------------------
        // Corporate Messages don't use SharePoint but they do use this so we could have a common interface

        // ---------------------------------------------------------

        public ContentIdentifier() { }

        /// <summary>
        /// ListId and ItemId are copied before Update because Update asserts that they match the
        /// source.
        /// </summary>
        public ContentIdentifier(ContentIdentifier src)
        {
            ListId = src.ListId;
            ItemId = src.ItemId;

            Update(src);
        }

        /// <summary>
        /// We use SiteIdWebId as the canonical site Identifier and we retrieve the current sites url from it in case the url changes;
        /// see SiteIdWebIdItemIdLanguageId in Pages.js
        /// </summary>
        public string SiteIdWebId { get; set; }
        
        /// <summary>
        /// While the URL is primarily obtainable from the <see cref="SiteIdWebId"/>, we use the url to filter reviews visible to the site
        /// </summary>
        public string SiteUrl { get; set; }
        public string ListId { get; set; }
        public string ListName { get; set; }
        public int ItemId { get; set; }
        public string ItemTitle { get; set; }
        public string ItemViewUrl { get; set; }
        public string ItemPreviewUrl { get; set; }
        public string ItemReviewUrl { get; set; }

        public string CreatedBy { get; set; }
        public DateTime? CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }

        public DateTime? PublishDate { get; set; }
        public DateTime? ArchiveDate { get; set; }
        public int LanguageId { get; set; }

        public string ProcessId { get; set; }

        // ---------------------------------------------------------
        // simple Extension point: set custom key/values that can be used on the client for whatever

        public Dictionary<string, string> Extend { get; set; }
        // ---------------------------------------------------------

public string ProcessInstanceId => String.IsNullOrEmpty(this.ProcessId)?"": BuildProcessInstanceId(ListId, this.ApplyMasterReview ? MasterId : ItemId);

        /// <summary>
        /// Update this object's values from the source object
        /// </summary>
        /// <param name="src"></param>
        public void Update(ContentIdentifier src)
        {
            // Update refuses a source for a different item or list, so it cannot move this object
            // onto other content.
            Validator.AssertIsTrue(src.ItemId == ItemId, nameof(this.ItemId), "updated ItemId does not match content ItemId");
            Validator.AssertIsTrue(src.ListId == ListId, nameof(this.ListId), "updated ListId does not match content ListId");

            SiteIdWebId = src.SiteIdWebId;
            SiteUrl = src.SiteUrl;

            ListName = src.ListName;
            ItemTitle = src.ItemTitle;
            ItemViewUrl = src.ItemViewUrl;
            ItemPreviewUrl = src.ItemPreviewUrl;
            ItemReviewUrl = src.ItemReviewUrl;

            LanguageId = src.LanguageId;

            this.Status = src.Status;
            this.ProcessId = src.ProcessId;

            this.CreatedBy = src.CreatedBy;
            this.CreatedDate = src.CreatedDate;
            this.ModifiedBy = src.ModifiedBy;
            this.ModifiedDate = src.ModifiedDate;

            this.PublishDate = src.PublishDate;
            this.ArchiveDate = src.ArchiveDate;
            // The dictionary is shared with the source, not copied.
            this.Extend = src.Extend;
            this.MasterId = src.MasterId;
            this.ApplyMasterReview = src.ApplyMasterReview;
        }

        public ValidationResponse Validate(string prefix)
        {
            var result = new ValidationResponse();

            result.CheckRequired(nameof(this.SiteIdWebId), this.SiteIdWebId);
            result.CheckRequired(nameof(this.SiteUrl), this.SiteUrl);
            result.CheckRequired(nameof(this.ListId), this.ListId);
            result.CheckRequired(nameof(this.ProcessId), this.ProcessId);
            result.CheckIsTrue(ItemId > 0, $"{prefix}{nameof(this.ItemId)}", "is required");
            result.CheckIsTrue(LanguageId > 0, $"{prefix}{nameof(this.LanguageId)}", "is required");

            // Validate fills gaps: CreatedDate falls back to ModifiedDate, then to now in UTC, and
            // ModifiedDate to CreatedDate, so both end up set.
            CreatedDate ??= ModifiedDate ?? DateTime.UtcNow;
            ModifiedDate ??= this.CreatedDate;
            if (Validator.IsNullOrEmpty(ModifiedBy))
            {
                ModifiedBy = CreatedBy;
            }


            //           We use the MasterId for MasterId-ApplyMasterReview items in SharePoint so the Review will be accessible to the entire group that uses the MasterId version.
            //  but we also need this many-Ids-one-Review lookup behavior at the API level for other reviewable data
            
            result.CheckIsTrue(!ApplyMasterReview || (MasterId != 0 && MasterId != ItemId),
                nameof(this.ApplyMasterReview), "a MasterId must be provided when using ApplyMasterReview");

            return result;
        }

        public override string ToString() => "Item: " + this.ProcessInstanceId;
        /// <summary>
        /// e.g. list "L1" and item 42 give "L1-42".
        /// </summary>
        public static string BuildProcessInstanceId(string listId, int itemId) => $"{listId}-{itemId}";
    }
}
