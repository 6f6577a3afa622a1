/*
 * Identifies a category of upgrade assets for one tenant and site, together with the requesting
 * user. It is the base of the more specific asset identifiers, whose copy constructors pass
 * through this one. Validate requires a tenant, a site and a valid user, and accepts a category
 * only if UpgradeAsset.IsValidAssetCategory approves it.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Upgrade
{
    public class AssetCategoryIdentifier : IValidatable
    {
        public AssetCategoryIdentifier() { }

        public AssetCategoryIdentifier(AssetCategoryIdentifier src)
        {
            TenantId = src.TenantId;
            SiteId = src.SiteId;
            AppMgrDomain = src.AppMgrDomain;
            AssetCategory = src.AssetCategory;
            User = src.User;
        }

        public AssetCategoryIdentifier(string tenantId, string siteId,
            string appMgrDomain, string assetCategory, IdName user)
        {
            TenantId = tenantId;
            SiteId = siteId;
            AppMgrDomain = appMgrDomain;
            AssetCategory = assetCategory;
            User = user;
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string AppMgrDomain { get; set; }
        public string AssetCategory { get; set; }
        public IdName User { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckRequired(nameof(TenantId), TenantId);
            vr.CheckRequired(nameof(SiteId), SiteId);
            vr.CheckRequiredAndValid(nameof(User), User);
            // The supported-category check runs only when a category is present, so a missing
            // category yields only the required error.
            if (vr.CheckRequired(nameof(AssetCategory), AssetCategory))
            {
                vr.CheckIsTrue(UpgradeAsset.IsValidAssetCategory(AssetCategory),
                    nameof(AssetCategory), AssetCategory + " is not supported");
            }
            return vr;
        }

        public override string ToString()
        {
            // Omits User, so text built from it names no user.
            return nameof(AppMgrDomain) + " = " + AppMgrDomain + ", "
                + nameof(TenantId) + " = " + TenantId + ", "
                + nameof(SiteId) + " = " + SiteId + ", "
                + nameof(AssetCategory) + " = " + AssetCategory;
        }
    }
}
