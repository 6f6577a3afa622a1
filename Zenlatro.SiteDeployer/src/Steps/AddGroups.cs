/*
 * Creates groups through a UserService given the asset directory and environment path from
 * Properties.
 */
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddGroups : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Groups"; }
        }
        public Common.SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            var svc = new UserService();
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            // Only these two paths are set before AddGroups, and any exception it throws leaves
            // Execute uncaught.
            svc.AddGroups();
        }
        #endregion
    }
}
