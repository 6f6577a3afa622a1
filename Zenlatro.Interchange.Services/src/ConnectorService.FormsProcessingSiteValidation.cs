/*
 * Checks whether a site can be reached by reading its form submissions list, and records the
 * result as an entry in a list the caller supplies instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Security;
using System.Web;

using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.SharePoint.Client.UserProfiles;

using Zenlatro.Common.Entities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Services.Core;

using AutoMapper;

using Microsoft.Online.SharePoint.TenantManagement;
using Microsoft.SharePoint.Client.Publishing;
using Microsoft.SharePoint.Client.Sharing;
using Microsoft.SharePoint.Client.WorkflowServices;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

using Nustache.Core;

using RestSharp;
namespace Zenlatro.Interchange.Services
{
    public partial class ConnectorService : BaseService, IConnectorService
    {
        /// <summary>
        /// Adds one ValidateSetting keyed by siteAddress on each call, whether it succeeds or
        /// fails, so several sites can be checked into the same list. The list must not be null.
        /// </summary>
        private void ValidateFormsProcessingSiteCollection(string siteAddress, List<ValidateSetting> formProcessingSetting)
        {
            try
            {
                var listSvc = ListServiceInstance;

                // This read serves only as an access test. If the call returns, the site is
                // reported as Accessible, and any exception from getting the service or the items
                // leads to the Fail entry.
                var itemCollection = listSvc.GetItemsFromList(InterChangeKeys.IdsFormSubmissionslist, null, new List<string>() { "ID", "SiteId", "FormName" }, false, false, 1, siteAddress);

                formProcessingSetting.Add(new ValidateSetting() { key = siteAddress, value = "Accessible", status = "Success", message = string.Empty });
            }
            catch (Exception e)
            {
                // The value holds a readable summary naming the list and the site. The exception
                // text goes separately into message.
                formProcessingSetting.Add(new ValidateSetting() { key = siteAddress, value = "Failed to access " + InterChangeKeys.IdsFormSubmissionslist + " using " + siteAddress, status = "Fail", message = e.Message });
            }
        }
    }
}
