// Stand-in for SharePoint CSOM / PnP written for this project: tenant administration, the people picker and likes, over the in-memory SharePoint.
using System;
using System.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using Newtonsoft.Json.Linq;

namespace Microsoft.Online.SharePoint.TenantAdministration
{
    public class SiteCreationProperties
    {
        public string Url { get; set; }
        public string Title { get; set; }
        public string Owner { get; set; }
        public string Template { get; set; }
        public long StorageMaximumLevel { get; set; }
        public double UserCodeMaximumLevel { get; set; }
    }

    public class SpoOperation : ClientObject
    {
        public bool IsComplete { get; internal set; }
        /// <summary>
        /// RefreshLoad does nothing in this stub, and every SpoOperation returned here already has
        /// IsComplete true, so a loop that refreshes and waits ends at once; the real SpoOperation
        /// can stay incomplete while SharePoint provisions the site, and RefreshLoad reloads its
        /// state.
        /// </summary>
        public void RefreshLoad() { }
    }

    /// <summary>The tenant behind an admin site: https://name-admin.host administers the sites of https://name.host.</summary>
    public class Tenant : ClientObject
    {
        readonly ClientContext context;
        public Tenant(ClientRuntimeContext context) { this.context = (ClientContext)context; }
        internal override Microsoft.SharePoint.Client.Site SiteRef => context.Site;
        internal string Host
        {
            get
            {
                var host = new Uri(context.Url).Host;
                var dot = host.IndexOf('.');
                return dot > 0 && host.Substring(0, dot).EndsWith("-admin") ? host.Substring(0, dot - 6) + host.Substring(dot) : host;
            }
        }

        /// <summary>
        /// The site is created and saved during this call, not when the context next runs
        /// ExecuteQuery as in CSOM, where CreateSite only queues the request.
        /// </summary>
        public SpoOperation CreateSite(SiteCreationProperties siteCreationProperties)
        {
            if (new Uri(siteCreationProperties.Url).Host != Host || Store.Exists(siteCreationProperties.Url))
            {
                ClientRuntimeContext.Fail($"A site already exists at url {siteCreationProperties.Url}.", "Microsoft.Online.SharePoint.Common.SpoException", -2147024713);
                return new SpoOperation { IsComplete = true };
            }
            var site = Store.Create(siteCreationProperties.Url);
            site.RootWeb.Title = siteCreationProperties.Title;
            site.RootWeb.WebTemplate = siteCreationProperties.Template;
            if (!string.IsNullOrEmpty(siteCreationProperties.Owner)) site.EnsureUser(siteCreationProperties.Owner).IsSiteAdmin = true;
            Store.Save(new ClientContext(site));
            return new SpoOperation { IsComplete = true };
        }
    }
}

namespace Microsoft.Online.SharePoint.TenantManagement
{
    /// <summary>Tenant management types: none are used; the namespace is imported.</summary>
    static class Unused { }
}

namespace Microsoft.SharePoint.Publishing.Fields
{
    /// <summary>Publishing field types: none are used; the namespace is imported.</summary>
    static class Unused { }
}

namespace Microsoft.SharePoint.ApplicationPages.ClientPickerQuery
{
    public class ClientPeoplePickerQueryParameters
    {
        public bool AllowEmailAddresses { get; set; }
        public int MaximumEntitySuggestions { get; set; }
        public PrincipalSource PrincipalSource { get; set; }
        public PrincipalType PrincipalType { get; set; }
        public string QueryString { get; set; }
        public int SharePointGroupID { get; set; }
        public Guid WebApplicationID { get; set; }
    }

    public static class ClientPeoplePickerWebServiceInterface
    {
        /// <summary>Users (and, when asked, groups) of the site whose name, login or e-mail holds the query text, as the picker's JSON entities.</summary>
        public static ClientResult<string> ClientPeoplePickerSearchUser(ClientRuntimeContext context, ClientPeoplePickerQueryParameters queryParams)
        {
            var site = ((ClientContext)context).Site;
            var q = queryParams.QueryString ?? "";
            bool Hit(Principal p) => p.Title?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || p.LoginName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                                     || (p is User u && u.Email?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            var users = site.Users.Where(u => u.LoginName != Store.SystemLogin && Hit(u));
            if (queryParams.SharePointGroupID > 0) users = users.Where(u => site.Groups.Any(g => g.Id == queryParams.SharePointGroupID && g.MemberIds.Contains(u.Id)));
            var entities = new JArray();
            if (queryParams.PrincipalType.HasFlag(PrincipalType.User) || queryParams.SharePointGroupID > 0)
                foreach (var u in users)
                    entities.Add(new JObject { ["Key"] = u.LoginName, ["DisplayText"] = u.Title, ["IsResolved"] = true, ["EntityType"] = "User", ["Description"] = u.LoginName, ["EntityData"] = new JObject { ["Email"] = u.Email } });
            if (queryParams.PrincipalType.HasFlag(PrincipalType.SharePointGroup))
                foreach (var g in site.Groups.Where(Hit))
                    entities.Add(new JObject { ["Key"] = g.LoginName, ["DisplayText"] = g.Title, ["IsResolved"] = true, ["EntityType"] = "SPGroup", ["Description"] = g.Title, ["EntityData"] = new JObject { ["SPGroupID"] = g.Id.ToString() } });
            var max = queryParams.MaximumEntitySuggestions > 0 ? queryParams.MaximumEntitySuggestions : int.MaxValue;
            return new ClientResult<string>(new JArray(entities.Take(max)).ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}

namespace Microsoft.Office.Server.ReputationModel
{
    public static class Reputation
    {
        /// <summary>Adds or removes the current user in the item's LikedBy and recounts LikesCount.</summary>
        public static void SetLike(ClientRuntimeContext context, string listId, int itemId, bool like)
        {
            var ctx = (ClientContext)context;
            var list = ctx.Site.AllWebs().SelectMany(w => w.ListList).FirstOrDefault(l => l.Id == new Guid(listId));
            var item = list?.Items.FirstOrDefault(i => i.Id == itemId);
            if (item == null) { ClientRuntimeContext.Fail("Item does not exist. It may have been deleted by another user."); return; }
            var me = ctx.Site.Current;
            var likers = ((item["LikedBy"] as FieldUserValue[]) ?? new FieldUserValue[0]).Where(u => u.LookupId != me.Id).ToList();
            if (like) likers.Add(new FieldUserValue { LookupId = me.Id, LookupValue = me.Title, Email = me.Email });
            item["LikedBy"] = likers.ToArray();
            item["LikesCount"] = (double)likers.Count;
            item.SystemUpdate();
        }
    }
}
