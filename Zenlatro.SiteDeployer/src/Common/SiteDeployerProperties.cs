namespace Zenlatro.SiteDeployer.Common
{
    /// <summary>
    /// Settings of one deployment, handed to every step.
    /// </summary>
    public class SiteDeployerProperties
    {
        /// <summary>
        /// Folder under EnvironmentalPath\SiteDefinitions that holds the site definition.
        /// </summary>
        public string AssetDirectory { get; set; }
        /// <summary>
        /// Root of the definitions; paths are joined to it by plain concatenation, so it ends with
        /// a directory separator.
        /// </summary>
        public string EnvironmentalPath { get; set; }
        /// <summary>
        /// Folder in the style library (and CDN container) the branding files go to.
        /// </summary>
        public string DestinationDirectory { get; set; }
        public bool AddMasterToRoot { get; set; }
        public string CDNAccountName { get; set; }
        public string CDNAccountKey { get; set; }
        public string CDNContainer { get; set; }
        public string CDNPrefix { get; set; }
        public bool IsMultingualEnabled { get; set; }
        /// <summary>
        /// Language folder of the list data, e.g. "1033".
        /// </summary>
        public string LanguageId { get; set; }
        public string MachineTranslationKey { get; set; }
    }
}
