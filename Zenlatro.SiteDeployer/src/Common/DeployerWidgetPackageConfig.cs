namespace Zenlatro.SiteDeployer.Common
{
    /// <summary>
    /// A widget package's config.json: how its definition, views and instances are installed.
    /// </summary>
    public class DeployerWidgetPackageConfig
    {
        public bool UpdateJSOnly { get; set; }
        public bool IsPartialDefinition { get; set; }
        public bool IsAppManagerWidget { get; set; }
        public bool IsDashboardWidget { get; set; }
        public bool EnableAttacments { get; set; }
        /// <summary>
        /// Versioning and approval of the lists created for the widget's content types.
        /// </summary>
        public WidgetListSettings ListSettings { get; set; }

        public class WidgetListSettings
        {
            public bool EnableVersioning { get; set; }
            public bool EnableApproval { get; set; }
        }
    }
}
