using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.CosmosDb
{
    /// <summary>
    /// Support for an Upgrade request.
    /// </summary>
    public class UpgradeContainerRequest : IValidatable
    {
        /// <summary>
        /// Value for default UpgradeOption when user is updating something but may or may not be needed, or when
        /// unable to evaluate because lack of supported CloudProvider or unable to resolve ContainerName (customer id missing from StorageName).
        /// </summary>
        public const string OptionUpdateIndexPolicy = "Update Index Policy";

        /// <summary>
        /// Value for option used when user is updating something but may or may not be needed, or when
        /// unable to evalute because lack of supported CloudProvider or unable to resolve ContainerName (customer id missing from StorageName).
        /// </summary>
        public const string OptionCreateContainer = "Create Container";

        /// <summary>
        /// Value for option used when not supported and user should be told can't do an upgrade, such as when container
        /// is Azure Tables, since does not support indexing.
        /// </summary>
        public const string OptionNotSupported = "Upgrade Not Supported";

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
        /// Value for UpgradeStatus when N/A, such as when OptionNotSupported or OptionOk.
        /// </summary>
        public const string StatusNa = "N/A";

        [JsonConstructor]
        public UpgradeContainerRequest()
        {
        }

        public UpgradeContainerRequest(string containerName, string upgradeOption, string currentSettings, string configuredSettings)
        {
            ContainerName = containerName;
            UpgradeOption = upgradeOption;
            CurrentSettings = currentSettings;
            ConfiguredSettings = configuredSettings;
        }

        /// <summary>
        /// Full container name to upgrade
        /// </summary>
        public string ContainerName { get; set; }

        /// <summary>
        /// Null or one of the Option* const values if none of preceding applied; determines what is needed for upgrading,
        /// and what to display.  Status always updated to show result of attempt if UpgradeOption was changed.
        /// </summary>
        public string UpgradeOption { get; set; }

        /// <summary>
        /// CosmosContainer_ versions of the current settings and the internal designed upgrade settings.  Never updated, but returned
        /// deserialized if exists; will be used (if exists) in creating-or-updating a container.  Note: both NonIndexedPaths and
        /// IncludedPaths will be non-null, and only one or the other is set depending on which strategy the upgrade uses.
        /// </summary>
        [JsonProperty]
        public string CurrentSettings { get; private set; }

        [JsonProperty]
        public string ConfiguredSettings { get; private set; }

        /// <summary>
        /// Only returned, not settable; provides success, failed, or not applicable.
        /// </summary>
        public string UpgradeStatus { get; private set; }

        /// <summary>
        /// Only returned, not settable; provides an error message if one occurred.
        /// </summary>
        public string ErrorMessage { get; private set; }

        #region IValidatable

        /// <summary>
        /// Requires ContainerName; server returns the same object as it receives, just adding upgrade information --
        /// defaulting UpgradeOption to OptionOk if it's null or empty.
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        ValidationResponse IValidatable.Validate(string prefix)
        {
            ValidationResponse valid = new ValidationResponse();
            valid.CheckRequired("ContainerName", ContainerName);

            if (Validator.IsNullOrEmpty(UpgradeOption))
            {
                UpgradeOption = OptionOk;
            }

            return valid;
        }
        #endregion

        public bool NeedsUpgrade()
        {
            return UpgradeOption != null &&
                (UpgradeOption.Equals(OptionCreateContainer) || UpgradeOption.Equals(OptionUpdateIndexPolicy));
        }

        public void SetStatus(string status, string errorMsg = null)
        {
            UpgradeStatus = status;
            ErrorMessage = errorMsg;
        }

        public override string ToString()
        {
            return UpgradeOption + " for " + ContainerName;
        }
    }
}
