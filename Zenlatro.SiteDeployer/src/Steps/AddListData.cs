/*
 * Adds or updates list items from list data XML through a ListService built from the full
 * Properties object.
 */
using System.Collections.Generic;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    /// <summary>
    /// With no access modifier, this class is internal to its assembly.
    /// </summary>
    class AddListData : ISiteDeployerStep
    {
        public string StepName
        {
            get { return "Add/Update List Items"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        public void Execute()
        {
            // The service gets Properties in its constructor and the two paths again as
            // properties. The language id from Properties is then handed to
            // AddListItemsFromListDataXml.
            var svc = new ListService(this.Properties); 
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            svc.AddListItemsFromListDataXml(Properties.LanguageId);
        }
    }
}
