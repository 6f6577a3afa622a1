/*
 * Paged query for the broadcast items of one site, narrowed by entity type, id, title or status
 * and carrying the caller's language pair. Validate both checks and rewrites the filter, so fields
 * read after it may differ from those passed to the constructor.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.BroadcastCenter
{
    public class BroadcastCenterItemFilter : PageFilter, IValidatable
    {
        public const string CreatedDateColumn = "CreatedDate";
        public const string StatusDateColumn = "StatusDate";
        public const string TitleColumn = "Title";

        public static OrderBy DefaultOrderBy = new OrderBy(CreatedDateColumn, false);

        public BroadcastCenterItemFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, 
            string siteId, string entityType = "CM-", string id = "", uint status = 0, string title = "",
            int langId = Constants.EnUS, int fallbackLangId = Constants.EnUS
            ) : base(pageIndex, pageSize, null, orderBy)
        {
            SupportsPagePosition = false;
            SiteId = siteId;
            EntityType = entityType;
            Id = id;
            Title = title;
            if (status != 0)
            {
                Status = status;
            }

            LanguageId = langId;
            FallbackLanguageId = fallbackLangId;
        }

        public string SiteId { get; set; }
        public string EntityType { get; set; }
        public string Id { get; set; }
        public string Title { get; set; }
        public uint Status { get; set; }

        public int LanguageId { get; set; }
        public int FallbackLanguageId { get; set; }

        /// <summary>
        /// This hides rather than overrides the base Validate, so the extra checks and rewrites run
        /// only when it is called through this type.
        /// </summary>
        public new ValidationResponse Validate(string prefix)
        {
            SupportsPagePosition = false;

            var response = base.Validate(prefix);
            response.CheckRequired(nameof(SiteId), SiteId);
            response.CheckRequired(nameof(EntityType), EntityType);
            response.CheckIsTrue(LanguageId > 0, nameof(LanguageId), "Provide user's preferred language ID");
            // A missing or non-positive fallback language becomes Constants.EnUS instead of
            // failing validation.
            FallbackLanguageId = FallbackLanguageId > 0 ? FallbackLanguageId : Constants.EnUS;

            // A lookup by id wins: title and status are cleared so that only the id narrows the
            // search. Otherwise a plain title becomes a wildcard pattern, so news becomes *news*,
            // while new* is left alone because it already holds an asterisk.
            if(!Validator.IsNullOrEmpty(Id))
            { 
                Title = null;
                Status = 0;
            } else if(!Validator.IsNullOrEmpty(Title) && ! Title.Contains("*"))
            {
                Title = "*" + Title + "*";
            }
            
            return response;
        }

        public override string ToString()
        {
            return $"{base.ToString()}; SiteId = {SiteId}; Id = {Id}; PageIndex = {PageIndex}";
        }
    }
}
