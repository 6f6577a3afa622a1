/*
 * Narrows an asset category identifier to one asset, with its name and an optional parent asset
 * Id. The copy constructor fills the category fields through the base and then the asset fields.
 * Validate adds a required AssetId to the base checks.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Upgrade
{
    public class AssetIdentifier : AssetCategoryIdentifier, IValidatable
    {
        public AssetIdentifier() { }

        public AssetIdentifier(AssetIdentifier src) : base(src)
        {
            AssetId = src.AssetId;
            AssetName = src.AssetName;
            ParentAssetId = src.ParentAssetId;
        }

        public AssetIdentifier(string tenantId, string siteId, string appMgrDomain, string assetCategory,
            string assetId, string assetName, IdName user, string parentId = null
            ) : base(tenantId, siteId, appMgrDomain, assetCategory, user)
        {
            AssetId = assetId;
            AssetName = assetName;
            ParentAssetId = parentId;
        }
        public string AssetId { get; set; }
        public string AssetName { get; set; }
        public string ParentAssetId { get; set; }

        /// <summary>
        /// Declared with new, so it hides the base method rather than overriding it. A call through
        /// an AssetCategoryIdentifier reference runs only the base checks, while a call through
        /// IValidatable reaches this one because the class lists that interface again.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            var vr = base.Validate(prefix);
            vr.CheckRequired(nameof(AssetId), AssetId);
            return vr;
        }

        public override string ToString()
        {
            return base.ToString() + ", AssetId = " + AssetId;
        }
    }
}
