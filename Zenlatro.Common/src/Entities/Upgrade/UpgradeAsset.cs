/*
 * Tracks one upgradeable asset, identified by category and asset id, with its version, status,
 * current run details and a bounded history of earlier runs. SetUpgradeDetails and AddHistory push
 * superseded details onto the front of History. Validate trims History to the MaxHistory newest
 * entries, fills a missing id or name from the other, and ensures Extend exists. NeedsUpgrade
 * combines status with the 30-minute timeout in IsHung. Equality and hashing use only category and
 * asset id. Static helpers build ids and the identifier list for every data asset.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Upgrade;
using Zenlatro.Common.Interfaces.Rest;

using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Upgrade
{
    public class UpgradeAsset : IValidatable
    {
        /// <summary>
        /// Validate enforces this upper bound on History; AddHistory by itself does not trim.
        /// </summary>
        public const int MaxHistory = 20;
        public const string CloudCategory = "Cloud";
        public const string DataCategory = "Data";
        public const string SharePointSiteCategory = "Site";

        public const string CosmosName = "Cosmos";
        public const string QueuesName = "Queues";
        public const string DataName = "Data";

        public const string ActivityTypes = "ActivityTypes";
        public const string AutomatedTasks = "AutomatedTasks";
        public const string CommentConcernTypes = "CommentConcernTypes";
        public const string InitializeCorporateMessageEmailTemplate = "InitializeCorporateMessageEmailTemplate";
        public const string InitializeCorporateMessageTeamsTemplate = "InitializeCorporateMessageTeamsTemplate";
        public const string NotificationPreferences = "NotificationPreferences";
        public const string ItemReadReceipts = "ItemReadReceipts";        
        public const string ProcessRoles = "ProcessRoles";
        public const string ReactionTypes = "ReactionTypes";
        public const string Comments = "Comments";
        public const string RecordCustomerDomain = "RecordCustomerDomain";
        public const string ZenlatroFlows = "ZenlatroFlows";
        public const string AiModel = "AI Model";
        public const string UpgradeAssets = "UpgradeAssets";

        // Cloud
        public const string AuthorModulePermission = "AuthorModulePermission";
        public const string ExtendUpgradeContainerRequests = "UpgradeContainerRequests";

        // Site
        public const string ExtendUpgradeSharePointRequests = "UpgradeSharePointRequests";
        public const string ExtendSharePointSiteCollectionMode = "SiteCollectionMode";
        public const string ExtendUpgradeSharePointActions = "UpgradeSharePointActions";

        /// <summary>
        /// These fourteen asset ids are expanded, in this order, by DataAsyncAssetIdentifiers and
        /// DataAssetIdentifiers.
        /// </summary>
        public static readonly List<string> DataAssetIds = new List<string> { ActivityTypes, AiModel, ZenlatroFlows, AutomatedTasks, Comments, CommentConcernTypes,
            InitializeCorporateMessageEmailTemplate, InitializeCorporateMessageTeamsTemplate, ItemReadReceipts, NotificationPreferences, ProcessRoles, ReactionTypes, RecordCustomerDomain, UpgradeAssets };

        public UpgradeAsset()
        {
        }

        /// <summary>
        /// History and Extend are reference types shared with the source, so edits to either list
        /// or dictionary show in both objects.
        /// </summary>
        public UpgradeAsset(UpgradeAsset copy)
        {
            this.AssetCategory = copy.AssetCategory;
            this.AssetId = copy.AssetId;
            this.AssetName = copy.AssetName;
            this.ParentAssetId = copy.ParentAssetId;

            this.UpgradeDetails = copy.UpgradeDetails;
            this.Version = copy.Version;
            this.History = copy.History;
            this.Status = copy.Status;
            this.Extend = copy.Extend;
        }

        public string Version { get; set; } = "0.0.0.0";

        /// <summary>
        /// This is usually the same as the AssetId, but some names are not accessible from the types - the case statement for the 
        /// upgrade method provides better access to the assets. e.g. CommentConcernEntity.PartitionKey
        /// </summary>
        public string AssetCategory { get; set; }

        public string AssetId { get; set; }
        public string AssetName { get; set; }
        public string ParentAssetId { get; set; }
        public UpgradeStatus Status { get; set; } = UpgradeStatus.Waiting;

        public PunchClockEntry UpgradeDetails { get; set; }

        public string GetLastDetailsMessage()
        {
            if (UpgradeDetails == null || UpgradeDetails.Comments == null)
            {
                return "";
            }

            // Splits on newline and returns the last segment. Comments of "a\nb" gives "b", text
            // without a newline comes back whole, and a trailing newline gives an empty string.
            var lines = UpgradeDetails.Comments.Split("\n".ToCharArray());

            return lines[lines.Length - 1];
        }

        public List<PunchClockEntry> History { get; set; }

        public System.Collections.Generic.Dictionary<string, string> Extend { get; set; } = new System.Collections.Generic.Dictionary<string, string>();

        [Newtonsoft.Json.JsonIgnore]
        public bool IsAccessible { get; set; } = true;

        /// <summary>
        /// True for Waiting or Failed, or for a Running asset that IsHung reports as over 30
        /// minutes old.
        /// </summary>
        public bool NeedsUpgrade => (Status == UpgradeStatus.Waiting || Status == UpgradeStatus.Failed) || IsHung();

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            // Every later check and default runs only when AssetCategory is present.
            if (vr.CheckRequired("AssetCategory", AssetCategory))
            {
                vr.CheckIsTrue(IsValidAssetCategory(AssetCategory), "AssetCategory", AssetCategory + " is not supported");

                // AssetId and AssetName each fill the other when empty; if both are empty, neither
                // is filled and both required checks below fail.
                if (string.IsNullOrEmpty(AssetId))
                {
                    AssetId = AssetName;
                }
                else if (string.IsNullOrEmpty(AssetName))
                {
                    AssetName = AssetId;
                }

                vr.CheckRequired("AssetId", AssetId);
                vr.CheckRequired("AssetName", AssetName);

                vr.CheckEnumValid("Status", typeof(UpgradeStatus), Status);


                // With 25 entries, sorting newest first by Time and removing 5 from index 20 keeps
                // the 20 newest; lists of 20 or fewer are left unsorted.
                if (History != null && History.Count > MaxHistory)
                {
                    History.Sort((h1, h2) => h2.Time.CompareTo(h1.Time));
                    // remove all in the list passed the index we want
                    History.RemoveRange(MaxHistory, History.Count - MaxHistory);
                }

                // Restores an empty dictionary if a caller set Extend to null.
                if (Extend == null)
                {
                    Extend = new System.Collections.Generic.Dictionary<string, string>();
                }
            }

            return vr;
        }

        public void SetUpgradeDetails(PunchClockEntry details)
        {
            // The current details are archived before being replaced, except when there are none
            // or the status is still Waiting.
            if (UpgradeDetails != null && Status != UpgradeStatus.Waiting)
            {
                AddHistory(this.UpgradeDetails);
            }

            this.UpgradeDetails = details;
        }


        public void AddHistory(PunchClockEntry details)
        {
            if (details == null)
            {
                return;
            }

            if (History == null)
            {
                this.History = new List<PunchClockEntry> { details };
            }
            else if (History.Count == 0)
            {
                this.History.Add(details);
            }
            else
            {
                // New entries go to index 0, keeping History newest first, the same order Validate
                // sorts into.
                this.History.Insert(0, details);
            }
        }

        public bool IsHung()
        {
            // For example, a Running asset whose details are timed 10:00 UTC counts as hung once
            // the current UTC time passes 10:30.
            return Status == UpgradeStatus.Running && this.UpgradeDetails.Time.AddMinutes(30) < DateTime.UtcNow;
        }

        public bool IsCloudCategory()
        {
            // This is an exact, case-sensitive match against the Cloud constant, and a null
            // category is never a match.
            return AssetCategory != null && CloudCategory.Equals(AssetCategory);
        }

        public bool IsDataCategory()
        {
            return AssetCategory != null && DataCategory.Equals(AssetCategory);
        }

        public bool IsSharePointSiteCategory()
        {
            return AssetCategory != null && SharePointSiteCategory.Equals(AssetCategory);
        }

        public override string ToString()
        {
            return AssetCategory + "." + AssetName;
        }

        public override bool Equals(object obj)
        {
            // Any other type, including null, gives false before the typed comparison runs.
            if (!(obj is UpgradeAsset))
            {
                return false;
            }

            return this.Equals((UpgradeAsset)obj);
        }

        public bool Equals(UpgradeAsset ua)
        {
            // Only category and asset id count; name, version, status and history are ignored.
            return ua != null && Validator.Nvl(ua.AssetCategory, "x").Equals(Validator.Nvl(AssetCategory, "y"))
                && Validator.Nvl(ua.AssetId, "x").Equals(Validator.Nvl(AssetId, "y"));
        }

        public override int GetHashCode()
        {
            // Combines the category hash plus three times the id hash, over the same two fields
            // Equals compares.
            return Validator.Nvl(AssetCategory, "x").GetHashCode() + 3 * Validator.Nvl(AssetId, "y").GetHashCode();
        }

        public static string BuildId(string assetCategory, string assetId)
        {
            // For example, Cloud and Cosmos give Cloud.Cosmos.
            return assetCategory + "." + assetId;
        }

        public static bool IsValidAssetCategory(string assetCategory)
        {
            if (assetCategory == null)
            {
                return false;
            }

            // Accepts Cloud, Data and Site plus the AuthorModulePermission name; any other value,
            // including a differently cased one, is rejected.
            return CloudCategory.Equals(assetCategory) || DataCategory.Equals(assetCategory)
                || SharePointSiteCategory.Equals(assetCategory) || AuthorModulePermission.Equals(assetCategory);
        }

        public static List<AsyncAssetIdentifier> DataAsyncAssetIdentifiers(AzureCustomerIdentifier aci, IdName user)
        {
            var aIds = new List<AsyncAssetIdentifier>();

            // Each data asset id serves as both asset id and name under the Data category.
            DataAssetIds.ForEach(aId => aIds.Add(new AsyncAssetIdentifier(aci, UpgradeAsset.DataCategory, aId, aId, user)));

            return aIds;
        }

        public static List<AssetIdentifier> DataAssetIdentifiers(string tenantId, string customerSiteId, string appMgrDomain, IdName user)
        {
            var aIds = new List<AssetIdentifier>();

            // Same expansion as above, but each identifier carries tenantId, customerSiteId and
            // appMgrDomain instead of one customer identifier object.
            DataAssetIds.ForEach(aId => aIds.Add(new AssetIdentifier(tenantId, customerSiteId, appMgrDomain, UpgradeAsset.DataCategory, aId, aId, user)));

            return aIds;
        }
    }
}
