/*
 * Opens a SharePoint client context through the inherited base class and lists every app available
 * in the site collection app catalog. It then installs the app with a fixed id at site-collection
 * scope.
 */
using System;
using System.Runtime.CompilerServices;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using OfficeDevPnP.Core;
using OfficeDevPnP.Core.ALM;
using OfficeDevPnP.Core.Enums;
using OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers;

namespace Zenlatro.SiteDeployer.Steps
{
    /// <summary>
    /// Unlike the other steps, this class derives from SPWrapperBase, which supplies
    /// GetConsoleClientContext and GetWeb.
    /// </summary>
    class RunDebug : SPWrapperBase, ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Run Debug"; }
        }
        public SiteDeployerProperties Properties { get; set; }

        public void Execute()
        {
            // The using block disposes the client context after the install call, including when
            // an exception is thrown.
            using (var context = GetConsoleClientContext())
            {
                var web = GetWeb(context);


                Microsoft.SharePoint.Client.Site currentSite = context.Site;
                Microsoft.SharePoint.Client.Web w = context.Site.RootWeb;
                var appInstanceId = new Guid("cfc0e8af-cc66-4462-85ba-1019649d11ac");




                var manager = new AppManager(context);
                var results = manager.GetAvailable(AppCatalogScope.SiteCollection);
             

                var appMetadataCollection = manager.GetAvailable(AppCatalogScope.SiteCollection);

                 // For each available app, this prints its title, its id and a separator line
                 // holding two spaces.
                 foreach (var a in appMetadataCollection)
                {
                    Console.WriteLine($"APP INSTANCE: {a.Title}" );
                    Console.WriteLine($"App Id: {a.Id.ToString()}");
                    Console.WriteLine($"  ");
                }

                // Install targets the same site collection scope that was listed, and no exception
                // around it is caught.
                var installed = manager.Install(appInstanceId, AppCatalogScope.SiteCollection);
            }
        }

        #endregion
    }
}
