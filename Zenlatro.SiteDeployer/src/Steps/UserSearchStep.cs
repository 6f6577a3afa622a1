/*
 * Calls GetUserCount on a SharepointUserSearchService.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class UserSearchStep : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "User Search"; }
        }
        public SiteDeployerProperties Properties { get; set; }

        public void Execute()
        {
            // The service gets no settings from Properties before the call, and nothing is done
            // with its result.
            var us = new SharepointUserSearchService();
            us.GetUserCount();
        }
        #endregion
    }
}
