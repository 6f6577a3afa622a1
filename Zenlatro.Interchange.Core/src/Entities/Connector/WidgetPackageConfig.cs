using Zenlatro.Interchange.Core.Factory;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class WidgetPackageConfig
    {
        /// <summary>
        /// Defaults: no flags set, but term set, content type and list are all provisioned unless
        /// turned off.
        /// </summary>
        public WidgetPackageConfig()
        {
            this.IsPartialDefinition = false;
            this.UpdateJSOnly = false;
            this.IsDashboardWidget = false;
            this.IsAppManagerWidget = false;
            this.EnableAttacments = false;
            this.ProvisionTermSet = true;
            this.ProvisionContentType = true;
            this.ProvisionList = true;

        }

        public bool IsPartialDefinition { get; set; }

        public bool UpdateJSOnly { get; set; }

        public bool IsDashboardWidget { get; set; }
        /// <summary>
        /// Used by App manager to set the widget isappmanager flag in ak site
        /// </summary>
        public bool IsAppManagerWidget { get; set; }
        public bool EnableAttacments { get; set; }

        /// <summary>
        /// Not set by the constructor, so it stays null until assigned.
        /// </summary>
        public WidgetPackageConfigListSettings ListSettings { get; set; }

        /// <summary>
        /// Set the flag to true when there is no existing term set related to term set in package and need to create new one
        /// </summary>
        public bool ProvisionTermSet { get; set; }

        public bool ProvisionContentType { get; set; }
        
        public bool ProvisionList { get; set; }
    }

    public class WidgetPackageConfigListSettings
    {
        public WidgetPackageConfigListSettings()
        {
            // Approval and versioning are turned on only when the current context has a positive
            // LanguageId; zero or negative leaves both off.
            var context = ObjectFactory.GetContext(false);
            this.EnableApproval = context.LanguageId > 0 ? true : false;
            this.EnableVersioning = context.LanguageId > 0 ? true : false;
        }

        public bool EnableApproval { get; set; }

        public bool EnableVersioning { get; set; }
    }
}
