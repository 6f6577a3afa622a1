/*
 * Deletes the lists named in InterChangeKeys.DeleteLists, then creates lists, using one
 * ListService configured from Properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class ProvisionLists : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Provisioning Lists"; }
        }
        public SiteDeployerProperties Properties { get; set; }


        public void Execute()
        {
            var svc = new ListService();
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.SiteId = string.Empty;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            // String.Split always returns at least one element: "A,B" gives two names, and an
            // empty string gives one empty name. So the Count check passes, and DeleteLists runs
            // before CreateLists on every run.
            List<string> deleteLists =
                InterChangeKeys.DeleteLists.Split(new char[] {','}).ToList();
            if (deleteLists.Count > 0)
            {
                svc.DeleteLists(deleteLists);
            }
            svc.CreateLists();
        }
        #endregion
    }
}
