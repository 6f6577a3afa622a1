/*
 * Uploads files in numbered work units. FileService reports how many units exist, and each unit is
 * then uploaded by its index.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class UploadFiles : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Upload Files"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            var svc = new FileService();
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            var WorkUnits = svc.GetAddUploadFilesWorkUnits();
            var StartingWorkNumber = 0;
            var count = 0;
            // Indices run in order from 0 up to one less than the unit count. For example, 3 units
            // give calls with 0, 1 and 2, and 0 units give no calls at all.
            for (int i = StartingWorkNumber; i < WorkUnits; i++)
            {
                count = svc.AddUploadFilesRecursively(i);
            }
        }
        #endregion
    }
}
