/*
 * Identifies one broadcast item by tenant, site and id, together with the request URL and the
 * language pair it was asked for in. The parameterless constructor leaves item type at corporate
 * message and both languages at Constants.EnUS, and the full constructor also defaults the item
 * type. The URL helpers derive their values from RequestUrl on each call rather than storing them.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.TeamProcess;
using Zenlatro.Common.Enums.BroadcastCenter;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.BroadcastCenter
{
    public class BroadcastCenterIdentifier : IValidatable
    {
        public BroadcastCenterIdentifier()
        {
        }

        public BroadcastCenterIdentifier(string tenantId, string siteId, string id, string requestUrl, int langId, int fallbackLangId, ItemType itemType = ItemType.CorporateMessage)
        {
            TenantId = tenantId;
            SiteId = siteId;
            Id = id;
            RequestUrl = requestUrl;
            LanguageId = langId;
            FallbackLanguageId = fallbackLangId;
            ItemType = itemType;
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string Id { get; set; }
        public string RequestUrl { get; set; }
        public ItemType ItemType { get; set; } = ItemType.CorporateMessage;
        public int LanguageId { get; set; } = Constants.EnUS;
        public int FallbackLanguageId { get; set; } = Constants.EnUS;

        /// <summary>
        /// Only the three key strings are required; the URL, item type and languages are not
        /// checked here.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var response = new ValidationResponse();
            response.CheckRequired(nameof(TenantId), TenantId);
            response.CheckRequired(nameof(SiteId), SiteId);
            response.CheckRequired(nameof(Id), Id);
            return response;
        }

        public string BaseRequestUrl()
        {
            return ProcessIdentifier.ExtractBaseRequestUrl(RequestUrl);
        }

        public string RequestDomain()
        {
            if (string.IsNullOrEmpty(RequestUrl))
            {
                return string.Empty;
            }

            try
            {
                var reqUrl = new System.Uri(RequestUrl);
                return reqUrl.Host;
            }
            catch
            {
                return string.Empty;
            }
        }

        public override string ToString()
        {
            return $"{nameof(TenantId)} = {TenantId}, {nameof(SiteId)} = {SiteId}, {nameof(Id)} = {Id}";
        }
    }
}
