/*
 * Pauses the run by blocking the calling thread; it talks to no service.
 */
using System.Threading;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;

namespace Zenlatro.SiteDeployer.Steps
{
    public class SleepFor15Seconds : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Sleep for 15 seconds"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            // 15000 milliseconds is 15 seconds. Properties is never read, so the step works even
            // if it was not set.
            Thread.Sleep(15000);
        }
        #endregion
    }
}
