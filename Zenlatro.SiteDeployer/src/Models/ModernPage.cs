namespace Zenlatro.SiteDeployer.Models
{
    /// <summary>
    /// A modern page read from ModernPages\*.json.
    /// </summary>
    public class ModernPage
    {
        public string PageName { get; set; }
        public string PageLayoutType { get; set; }
        public bool RemovePageHeader { get; set; }
        public bool DisableComments { get; set; }
    }
}
