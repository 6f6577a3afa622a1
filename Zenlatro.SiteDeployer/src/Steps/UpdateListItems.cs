/*
 * Processes list item updates from update XML through a ListService configured with the asset
 * directory and environment path.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class UpdateListItems : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Update List Items"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            var svc = new ListService();
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            // The language id from Properties is passed to the service, and any exception
            // propagates to the caller.
            svc.ProcessListItemsFromUpdateXml(Properties.LanguageId);
        }
        #endregion
    }
}
