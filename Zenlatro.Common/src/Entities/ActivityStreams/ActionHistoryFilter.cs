/*
 * Describes a paged query for action history records. Both constructors turn off page-position
 * support, and Validate turns it off again before it requires the item type, item id, tenant and
 * site.
 */
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class ActionHistoryFilter : PageFilter
    {
        /// <summary>
        /// The default asks for the first page of 100 records ordered by ActionDate, with OrderBy's
        /// flag set to false.
        /// </summary>
        public ActionHistoryFilter()
            : base(1, 100, null, new OrderBy(nameof(ActionHistory.ActionDate), false))
        {
            Action = ItemId = null;
            SupportsPagePosition = false;
        }

        public ActionHistoryFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, string itemType = null, string itemId = null,
            string action = null, string actor = null, bool? wasSuccessful = null)
            : base(pageIndex, pageSize, null, orderBy)
        {
            Actor = actor;
            Action = action;
            ItemId = itemId;
            ItemEntityType = itemType;
            WasSuccessful = wasSuccessful;
            SupportsPagePosition = false;
        }

        public string Action { get; set; }

        public string Actor { get; set; }

        public bool? WasSuccessful { get; set; }

        public string ItemId { get; set; }

        public string ItemEntityType { get; set; }

        // Tenant isolation
        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public override string ToString() => $"{base.ToString()}; ItemType = {ItemEntityType}; {nameof(ItemId)} = {ItemId}; {nameof(Actor)} = {Actor}; {nameof(Action)} = {Action}; {nameof(WasSuccessful)} = {WasSuccessful}; {nameof(TenantId)} = {TenantId}; {nameof(SiteId)} = {SiteId}";    

        public override ValidationResponse Validate(string prefix)
        {
            // Reset here as well because the property is settable after construction, and it is
            // set before base.Validate runs.
            SupportsPagePosition = false;
            var vr = base.Validate(prefix);
            // All four identifiers are required, so a query that does not name an item, tenant and
            // site fails validation.
            vr.CheckRequired(nameof(ItemEntityType), ItemEntityType, false);
            vr.CheckRequired(nameof(ItemId), ItemId, false);
            vr.CheckRequired(nameof(TenantId), TenantId, false);
            vr.CheckRequired(nameof(SiteId), SiteId, false);
            return vr;
        }
    }
}
