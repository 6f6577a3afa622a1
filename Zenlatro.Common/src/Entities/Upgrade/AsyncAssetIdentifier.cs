/*
 * Extends an asset identifier with the state of background processing: the processor key, a status
 * that starts at Waiting and a message that starts empty. It is built either from an existing
 * asset identifier plus a key, or from a customer identifier that supplies the tenant, site,
 * domain and key.
 */
using Zenlatro.Common.Enums.Upgrade;

namespace Zenlatro.Common.Entities.Upgrade
{
    public class AsyncAssetIdentifier : AssetIdentifier
    {
        public AsyncAssetIdentifier() { }

        public AsyncAssetIdentifier(AssetIdentifier ai, string backgroundProcessorKey) : base(ai)
        {
            BackgroundProcessorKey = backgroundProcessorKey;
        }

        public AsyncAssetIdentifier(AzureCustomerIdentifier aci, string assetCategory, string assetId,
            string assetName, Rest.IdName user, string parentId = null
            ) : base(aci.TenantId, aci.SiteId, aci.AppMgrDomain, assetCategory, assetId, assetName, user, parentId)
        {
            BackgroundProcessorKey = aci.BackgroundProcessorKey;
        }

        public string BackgroundProcessorKey { get; set; }
        public UpgradeStatus Status { get; set; } = UpgradeStatus.Waiting;
        public string Message { get; set; } = "";
    }
}
