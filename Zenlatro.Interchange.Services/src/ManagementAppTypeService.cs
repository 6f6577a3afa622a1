/*
 * Lists the management apps that apply to the current site. It gathers apps from the factory,
 * drops those with no deployment mode, narrows them by site type, and at subsite level keeps only
 * apps enabled on subsites. Save and Delete are not supported, and site groups come from the
 * content type service.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;

namespace Zenlatro.Interchange.Services
{
    using Zenlatro.Interchange.Core.Utilities;

    public class ManagementAppTypeService : BaseService, IManagementAppTypeService
    {       
        /// <summary>
        /// Legacy sites skip the deployment-mode filter. On a central site, an app in Subsite mode
        /// is dropped and Hybrid or CentralSite apps remain; other sites keep Hybrid and Subsite
        /// apps. Any exception is logged, and an empty list is returned instead of an exception.
        /// </summary>
        public List<ManagementAppTypeResponse> GetAll()
        {           
            List<ManagementAppTypeResponse> allManagementAppItems = new List<ManagementAppTypeResponse>();
            List<ManagementAppTypeResponse> enabledManagementAppItems = new List<ManagementAppTypeResponse>();
            try
            {
                // The factory's results for true and false are combined before any filtering.
                allManagementAppItems.AddRange(ManagementAppFactory.GetManagementApps(true));
                allManagementAppItems.AddRange(ManagementAppFactory.GetManagementApps(false));

                //Remove NotSet deployment mode
                allManagementAppItems.RemoveAll(app => app.ManagementAppDeploymentMode == AppDeploymentMode.NotSet);

                // filter based on the site type
                if (!CoreUtility.IsLegacySite())
                {
                    if (CoreUtility.IsCentralSite())
                    {
                        allManagementAppItems = allManagementAppItems.FindAll(a => a.ManagementAppDeploymentMode == AppDeploymentMode.Hybrid || a.ManagementAppDeploymentMode == AppDeploymentMode.CentralSite);
                    }
                    else
                    {
                        allManagementAppItems = allManagementAppItems.FindAll(a => a.ManagementAppDeploymentMode == AppDeploymentMode.Hybrid || a.ManagementAppDeploymentMode == AppDeploymentMode.Subsite);
                    }
                }

                if (string.IsNullOrEmpty(SubSite)) //we are root site
                {
                    // The filtered list itself is returned, not a copy.
                    enabledManagementAppItems = allManagementAppItems; //all are enabled at root level
                }
                else //subsite
                {
                    //get the enabled at subsite levels
                    enabledManagementAppItems.AddRange(allManagementAppItems.FindAll(x => x.EnabledOnSubsites));
                }
            }
            catch (Exception ex)
            {
                Zenlatro.Logging.TraceEvents.Log.Error(ex);
            }
            return enabledManagementAppItems;
        }

        /// <summary>
        /// Management apps are only listed: Save and Delete are not supported and always throw.
        /// </summary>
        public void Save()
        {
            throw new NotSupportedException();
        }

        public void Delete()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Passes straight through to the content type service.
        /// </summary>
        public List<MappingGroup> GetSiteGroups()
        {
            return ContentTypeServiceInstance.GetSiteGroups();
        }
    }
}
