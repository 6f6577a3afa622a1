using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.CosmosDb
{
    /// <summary>
    /// Support for an Upgrade request.
    /// </summary>
    public class UpgradeSharePointRequest : IValidatable
    {

        /// <summary>
        /// Value for option that will check if site is upgraded to use new Database (Event, AnnouncementsActivity, ActivityFeed etc.)
        /// </summary>
        public const string OptionCheckSiteUpgrade = "Check Site Upgrade";

        /// <summary>
        /// Value for option used when no upgrade is needed, CloudProvider & ContainerName are known, and currentSettings equal upgradeSettings.
        /// </summary>
        public const string OptionOk = "No Change Needed";

        /// <summary>
        /// Value for UpgradeStatus when upgrade has been completed.
        /// </summary>
        public const string StatusCompleted = "Completed";

        /// <summary>
        /// Value for UpgradeStatus when attempted upgrade has failed.
        /// </summary>
        public const string StatusFailed = "Failed";

        /// <summary>
        /// Value for UpgradeStatus when N/A, such as when OptionOk.
        /// </summary>
        public const string StatusNa = "N/A";

        /// <summary>
        /// Newtonsoft ignores the private ErrorMessage setter by default, so an incoming
        /// ErrorMessage is dropped.
        /// </summary>
        [JsonConstructor]
        public UpgradeSharePointRequest()
        {
        }

        public UpgradeSharePointRequest(string siteUrl, string siteId)
        {
            SiteUrl = siteUrl;    
            SiteId = siteId;
        }

        /// <summary>
        /// Healthcheck/triggerupgrade
        /// </summary>
        public string UpgradeAction { get; set; }

        public string SiteUrl { get; set; }

        /// <summary>
        /// Null or one of the Option* const values if none of preceding applied; determines what is needed for upgrading,
        /// and what to display.  Status always updated to show result of attempt if UpgradeOption was changed.
        /// </summary>
        public string UpgradeOption { get; set; }

        public string SiteId { get; set; }

        /// <summary>
        /// Provides success, failed, or not applicable.
        /// </summary>
        public string UpgradeStatus { get; set; }

        /// <summary>
        /// Only returned, not settable; provides an error message if one occurred.
        /// </summary>
        public string ErrorMessage { get; private set; }

        #region IValidatable

        /// <summary>
        /// Requires SiteId; server returns the same object as it receives, just adding upgrade information --
        /// defaulting UpgradeOption to OptionOk if it's null or empty.
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        ValidationResponse IValidatable.Validate(string prefix)
        {
            ValidationResponse valid = new ValidationResponse();
            valid.CheckRequired("SiteId", SiteId);

            // After Validate, UpgradeOption is never null or empty, so NeedsUpgrade then depends
            // only on the option and status.
            if (Validator.IsNullOrEmpty(UpgradeOption))
            {
                UpgradeOption = OptionOk;
            }
            
            return valid;
        }
        #endregion

        /// <summary>
        /// True only for a set option other than OptionOk whose status is not Completed. A Failed
        /// status still needs an upgrade. The comparison is ordinal and case-sensitive.
        /// </summary>
        public bool NeedsUpgrade()
        {
            return UpgradeOption != null &&
                (!UpgradeOption.Equals(OptionOk) && UpgradeStatus != StatusCompleted);
        }

        /// <summary>
        /// ErrorMessage is written only here. Omitting errorMsg clears any earlier message.
        /// </summary>
        public void SetStatus(string status, string errorMsg = null)
        {
            UpgradeStatus = status;
            ErrorMessage = errorMsg;
        }

        public override string ToString()
        {
            return UpgradeOption + " for " + SiteId;
        }
    }
}
