/*
 * Partial service class that works against SharePoint through the client object model: it sends
 * emails to resolved site users, reads user profile data, decides whether a list item is subject
 * to approval, and lists the webs of a site collection. Every method opens its own client context,
 * queues loads, sends them with ExecuteQuery and reads the loaded properties only after that call.
 * Site listings are cached per user and site URL through AppManager.Caching. When
 * AppSettings.OverrideSubsites is set, they are merged with subsite settings from IDssConfig,
 * which add push, pull and override flags to each web.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Logging;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.SharePoint.Client.UserProfiles;
using Microsoft.SharePoint.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Zenlatro.Interchange.Core.Entities.Workflow;
using User = Microsoft.SharePoint.Client.User;

namespace Zenlatro.Interchange.Services
{
    public partial class ContentTypeService : BaseService, IContentTypeService
    {
        /// <summary>
        /// Sends a custom email.
        /// </summary>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="sender">The sender.</param>
        /// <param name="recipientList">The recipient list.</param>
        public void SendEmail(string subject, string body, string sender, List<string> recipientList)
        {
            TraceEvents.Log.Debug("Begin SendEmail");
            // The configured system address is always the From address, so the sender argument is
            // only resolved as a user and never appears on the outgoing mail.
            var systemEmail = Context.Config.SystemEmail;
            if (string.IsNullOrEmpty(systemEmail))
            {
                TraceEvents.Log.Error("SendEmail cannot be null or empty");
                return;
            }

            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    var recipients = new List<User>();
                    var web = GetWeb(ctx);
                    // EnsureUser only queues the lookup. The sender and every recipient are
                    // resolved in one round trip by the ExecuteQuery below, and their Email and
                    // LoginName can be read only after it.
                    var senderUser = web.EnsureUser(sender);
                    ctx.Load(senderUser);

                    foreach (var recipient in recipientList)
                    {
                        var user = web.EnsureUser(recipient);
                        recipients.Add(user);
                        ctx.Load(user);
                    }
                    ctx.ExecuteQuery("ContentTypeService.SendEmail");
                    TraceEvents.Log.Debug("SenderEmail address: " + systemEmail);

                    foreach (var recipient in recipients)
                    {
                        // A recipient whose profile has no email address is logged and skipped
                        // rather than failing the whole send. The mail itself is addressed to the
                        // login name, not to the Email value checked here.
                        var recipientIsNull = string.IsNullOrEmpty(recipient.Email);
                        if (!recipientIsNull)
                        {
                            TraceEvents.Log.Debug("Begin Email: " + recipient.Email);
                            var email = new EmailProperties
                            {
                                From = systemEmail,
                                To = new List<string> { recipient.LoginName },
                                Subject = subject,
                                Body = body
                            };
                            // Utility.SendEmail only queues the request on the context. Nothing is
                            // sent until the second ExecuteQuery after the loop, so each queued
                            // mail goes out in that one batch.
                            Utility.SendEmail(ctx, email);
                            TraceEvents.Log.Debug("End Email: " + recipient.Email);
                        }
                        else
                        {
                            TraceEvents.Log.Debug("User " + recipient.LoginName + " does not have an email address");
                        }
                    }

                    ctx.ExecuteQuery("ContentTypeService.SendEmail(2)");
                }
            }
            catch (Exception e)
            {
                // Any failure, including an unknown login in recipientList, is logged and
                // swallowed. The caller gets no error and some or none of the mails may have been
                // sent.
                TraceEvents.Log.Error("SendEmail Failed:" + e);
            }

            TraceEvents.Log.Debug("End SendEmail");
        }
        /// <summary>
        /// Method to retrieve and loop through profile information for an array of Users.
        /// This information includes full name(if available) as well as the current user’s
        /// profile picture if available.
        /// </summary>
        /// <param name="userList">List of users who we will be pulling profile information for</param>
        /// <returns>A dictionary with the user loginname as the Key and a DTO with the user’s full name as well as the PictureURL property.</returns>
        public Dictionary<string, MappingPersonProperties> GetProfileData(List<string> userList)
        {
            // proxies holds the server proxies keyed by login. result holds the DTOs returned to
            // the caller.
            var proxies = new Dictionary<string, PersonProperties>();
            // Keys of proxies come from PopulateProfileQuery. Each key ends up in result, and the
            // lookups below visit the keys in list order.
            var result = new Dictionary<string, MappingPersonProperties>();
            try
            {
                PopulateProfileQuery(userList, proxies);
                var keys = proxies.Keys.ToList();
                try
                {
                    using (ClientContext ctx = GetClientContext())
                    {
                        var peopleManager = new PeopleManager(ctx);
                        // Queues one GetPropertiesFor call per key, limited to display name,
                        // picture URL and profile properties. The single ExecuteQuery after the
                        // loop fetches all of them together.
                        for (var i = 0; i < keys.Count; i++)
                        {
                            var key = keys[i];
                            var personProperties = peopleManager.GetPropertiesFor(key);
                            proxies[key] = personProperties;
                            ctx.Load(personProperties, p => p.DisplayName, p => p.PictureUrl, p => p.UserProfileProperties);
                        }
                        ctx.ExecuteQuery("ContentTypeService.GetProfileData");
                    }

                    for (var i = 0; i < keys.Count; i++)
                    {
                        var resultObj = new MappingPersonProperties();
                        var key = keys[i];
                        // ServerObjectIsNull is null when the server gave no answer for the
                        // object, and true when there is no profile. Both cases use the fallback
                        // branch.
                        if (proxies[key].ServerObjectIsNull.HasValue && !proxies[key].ServerObjectIsNull.Value)
                        {
                            resultObj.DisplayName = proxies[key].DisplayName;
                            resultObj.PictureUrl = proxies[key].PictureUrl;
                            resultObj.UserProfileProperties = proxies[key].UserProfileProperties;
                        }
                        else
                        {
                            // The fallback display name is the userList entry at the same index as
                            // the key, and the picture and properties are left null. The
                            // unauthorized path below uses empty values instead, so callers see
                            // different shapes for the two cases.
                            resultObj.DisplayName = userList[i];
                            resultObj.PictureUrl = null;
                            resultObj.UserProfileProperties = null;
                        }
                        result.Add(keys[i], resultObj);
                    }

                }
                catch (Exception e)
                {
                    TraceEvents.Log.Error(e.ToString());
                    // Errors other than ServerUnauthorizedAccessException are logged here and
                    // rethrown past the outer catch to the caller.
                    throw;
                }
            }
            catch (ServerUnauthorizedAccessException e)
            {
                TraceEvents.Log.Error(string.Format("ContentTypeService.GetProfileData => ERROR => {0}", e));

                // When profile access is denied, every requested login gets a placeholder whose
                // display name is the login itself, with an empty property dictionary and an empty
                // picture URL.
                foreach (var s in userList)
                {
                    result.Add(s, new MappingPersonProperties
                    {
                        DisplayName = s,
                        UserProfileProperties = new Dictionary<string, string>(),
                        PictureUrl = string.Empty
                    });
                }

                TraceEvents.Log.Error(
                    "ContentTypeService.GetProfileData => ERROR => returning default profile data");
            }

            return result;
        }

        /// <summary>
        /// Runs three checks in order and returns true at the first that matches: moderation
        /// enabled on the list, any workflow subscription on the list, then a non-empty
        /// WorkflowInstanceID on the item. For example, a list without moderation and without
        /// subscriptions, with an empty itemId, returns false without reading any item.
        /// </summary>
        public bool DoesApprovalRequired(string listId, string itemId)
        {
            try
            {
                //Moderation
                using (ClientContext ctx = GetClientContext())
                {
                    var web = GetWeb(ctx);
                    var list = GetSpListByLocation(listId, ref web);
                    ctx.Load(list);
                    ctx.ExecuteQuery("ContentTypeService.DoesApprovalRequired");
                    if (list.EnableModeration)
                        return true;
                }
                //normal approval workflow
                var subscriptions = WorkflowServiceInstance.GetWorkflowSubscriptions(new Guid(listId), "");
                if (subscriptions.Count > 0)
                    return true;
                // The item-level check needs an item, so with no itemId only the two list-level
                // checks can decide the answer.
                if (string.IsNullOrEmpty(itemId))
                    return false;
                //out of the box workflow
                var fields = new HashSet<PropertyExpression>
                {
                    GenericListPropertyExpression.GetStringProperty("WorkflowInstanceID")
                };
                var item = GetItem(listId, itemId, fields, 0);
                if (item?.Fields != null && item.Fields.Count > 0)
                {
                    // Only the first returned field is read, because the field set holds only
                    // WorkflowInstanceID. A non-string or empty value counts as no running
                    // workflow.
                    if (!string.IsNullOrEmpty(item.Fields[0].Value as string))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e.ToString());
                throw;
            }

            return false;
        }

        /// <summary>
        /// Gets the sites library list.
        /// </summary>
        /// <returns>List&lt;SiteExclusion&gt;.</returns>
        public List<SiteExclusion> GetSitesLibraryList()
        {
            // Each entry of results has the form "siteId,title": the root web is added first, and
            // the recursive walk appends the subwebs.
            var results = new List<string>();
            var exclusionList = new List<SiteExclusion>();
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    var web = GetRootWeb(ctx);
                    ctx.Load(web, website => website.Title, website => website.Id, website => website.ServerRelativeUrl);
                    ctx.ExecuteQuery("ContentTypeService.GetSitesLibraryList");
                    results.Add(FormattedSiteId(web) + "," + web.Title);
                    GetRecursiveWebs(ctx, web, ref results);

                    foreach (var id in results)
                    {
                        // The entry is split on commas, so SiteName takes only the text between
                        // the first and second comma. A web title containing a comma is therefore
                        // cut short.
                        var siteLibraryList = new SiteExclusion
                        {
                            SiteId = id.Split(',')[0],
                            SiteName = id.Split(',')[1],
                        };
                        // Loads the library list separately for each web, so the number of calls
                        // grows with the number of webs found.
                        siteLibraryList.LibraryList = GetAllById(siteLibraryList.SiteId);
                        exclusionList.Add(siteLibraryList);
                    }
                }
                return exclusionList;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e.ToString());
                throw;
            }
        }

		/// <summary>
		/// Gets a actual url for the web
		/// </summary>
		public string GetWebRelativePath(string siteId)
        {
            // The cache key is built from the site id, so each web's URL is fetched from
            // SharePoint once and then served from the cache.
            string key = InterChangeKeys.GetWithRootSiteIdNoLanguage("GetWebRelativePath", siteId);
            string webRelUrl = AppManager.Caching.Get<string>(key, false);
            // An empty cached string counts as a miss and triggers a fresh lookup.
            if (!string.IsNullOrEmpty(webRelUrl))
                return webRelUrl;

            using (ClientContext ctx = GetClientContext())
            {
                var web = GetWebById(ctx, siteId);
                ctx.Load(web, website => website.Url);
                ctx.ExecuteQuery("ContentTypeService.GetWebRelativePath");
                // The value cached and returned is the web's Url property as loaded here.
                webRelUrl = web.Url;

                AppManager.Caching.Add(key, webRelUrl, false);

                return webRelUrl;
            }
        }

        /// <summary>
        /// Gets all websites under the siteCollection.
        /// </summary>
        /// <param name="siteUrl">site url</param>
        /// <param name="loadFromCache">if true, then load from cache</param>
        /// <returns>List&lt;SPSite&gt;.</returns>
        public List<SPSite> GetAllWebsNew(string siteUrl, bool loadFromCache)
        {
            // An empty or whitespace siteUrl falls back to the current site URL. A trailing slash
            // is trimmed so that "…/sites/a/" and "…/sites/a" share one cache key.
            siteUrl = ((string.IsNullOrWhiteSpace(siteUrl)) ? SpCurrentSiteUrl : siteUrl).TrimEnd('/');
            // The key includes the current user's login, so each user gets a separate cached
            // listing for the same site.
            string serverrelativeurltokeyname = InterChangeKeys.GetWithRootSiteIdNoLanguage("GetAllWebsNew", GetCurrentUser().LoginName, siteUrl);
            var results = AppManager.Caching.Get<List<SPSite>>(serverrelativeurltokeyname, false);
            TraceEvents.Log.Debug($"GetAllWebsNew => loadFromCache = {loadFromCache}, key = {serverrelativeurltokeyname}, cachehit = {results != null && results.Count > 0}, AppSettings.OverrideSubsites = {AppSettings.OverrideSubsites}");

            // The cache is read only when loadFromCache is true. In this method it is written only
            // in the override branch below, so a recursive listing is never served from the cache.
            if (loadFromCache && results != null && results.Count > 0)
                return results;

            results = new List<SPSite>();
            try
            {
                using (var ctx = CreateClientContext(siteUrl))
                {
                    var web = GetRootWeb(ctx);
                    string siteId = GetSiteCollectionId(ctx);
                    ctx.Load(web, website => website.Title, website => website.Id, website => website.ServerRelativeUrl);
                    ctx.ExecuteQuery("ContentTypeService.GetAllWebsNew");

                    var domain = CommonUtility.GetSafeHostUri(new Uri(web.Url));
                    TraceEvents.Log.Debug($"GetAllWebsNew (root) => siteId = {siteId}, SiteRelativeUrl = {web.ServerRelativeUrl.TrimStart('/')},{web.Title}, SiteAbsoluteUrl = {web.Url}, domain = {domain}");

                    // SiteRelativeUrl carries the relative path and the title joined by a comma,
                    // the same pairing the string-based listings use.
                    results.Add(new SPSite { SiteId = siteId, SiteRelativeUrl = web.ServerRelativeUrl.TrimStart('/') + "," + web.Title, SiteAbsoluteUrl = web.Url });
                    // With caching allowed and overrides on, subsites come only from the stored
                    // configuration rather than from walking the web tree, and that list is what
                    // gets cached.
                    if (loadFromCache && AppSettings.OverrideSubsites)
                    {
                        var config = ObjectFactory.Resolve<IDssConfig>();
                        config.SpAccessToken = SpAccessToken;
                        config.SpCurrentSiteUrl = web.Url;
                        // .Result blocks until the configuration request completes; a faulted task
                        // surfaces here as an exception and is rethrown by the catch.
                        results.AddRange(config.GetSelectedSubsites(siteId).Result.Select(s => new SPSite { SiteId = s.SiteId, IsPushEnabled = s.PushEnabled, IsPullEnabled = s.PullEnabled, SiteRelativeUrl = s.SiteUrl, SiteAbsoluteUrl = domain + '/' + s.SiteUrl }).ToList());
                        AppManager.Caching.Add(serverrelativeurltokeyname, results, false);
                    }
                    else
                    {
                        // Without the override branch, every subweb is enumerated from SharePoint
                        // and the configured flags are merged in afterwards.
                        GetRecursiveWebs(ctx, web, ref results);
                        if (AppSettings.OverrideSubsites)
                        {
                            var config = ObjectFactory.Resolve<IDssConfig>();
                            config.SpAccessToken = SpAccessToken;
                            config.SpCurrentSiteUrl = siteUrl;
                            var siteConfigurations = config.GetSelectedSubsites(siteId).Result;
                            if (siteConfigurations != null && siteConfigurations.Count > 0)
                            {
                                var results2 = new List<SPSite>();
                                foreach (var result in results)
                                {
                                    var sc = siteConfigurations.Find(p => p.SiteId == result.SiteId);
                                    // A web keeps its own flags unless both push and pull are off
                                    // and a configuration entry with the same SiteId exists; only
                                    // then is it replaced with a copy carrying the configured push
                                    // and pull values.
                                    if (!result.IsPullEnabled && !result.IsPushEnabled && sc != null)
                                        results2.Add(new SPSite { SiteId = result.SiteId, IsPushEnabled = sc.PushEnabled, IsPullEnabled = sc.PullEnabled, SiteRelativeUrl = result.SiteRelativeUrl, SiteAbsoluteUrl = result.SiteAbsoluteUrl });
                                    else
                                        results2.Add(result);
                                }
                                results = results2;
                            }
                        }
                    }
                }

                return results;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Gets all webs.
        /// </summary>
        /// <param name="paging">The paging.</param>
        /// <param name="loadFromCache">if true, then load from cache</param>
        /// <returns>List&lt;System.String&gt;.</returns>
        public List<string> GetAllWebs(Paging paging = null, bool loadFromCache = true)
        {
            //If count is required from client. This is used for sites which has more than 5000 items.
            if (paging != null && paging.PageIndex == 1 && paging.TotalRows == 1)
            {
                return DoesSiteHasSubSites();
            }
            else
            {
                // The cache key combines the method name, the current user's login and the current
                // site URL, so listings are kept per user.
                string serverrelativeurltokeyname = InterChangeKeys.GetWithRootSiteIdNoLanguage("GetAllWebs", GetCurrentUser().LoginName, SpCurrentSiteUrl);
                var results = AppManager.Caching.Get<List<string>>(serverrelativeurltokeyname, false);
                if (loadFromCache && results != null && results.Count > 0) return results.Clone() as List<string>;

                results = new List<string>();
                try
                {
                    using (ClientContext ctx = GetClientContext())
                    {
                        var web = GetRootWeb(ctx);
                        string siteId = GetSiteCollectionId(ctx);
                        ctx.Load(web, website => website.Title, website => website.Id, website => website.ServerRelativeUrl);
                        ctx.ExecuteQuery("ContentTypeService.GetAllWebs");
                        // Each entry has the form "siteId,relativeUrl,title"; the root web always
                        // comes first.
                        results.Add(siteId + "," + web.ServerRelativeUrl.TrimStart('/') + "," + web.Title);

                        if (loadFromCache && AppSettings.OverrideSubsites)
                        {
                            var config = ObjectFactory.Resolve<IDssConfig>();
                            config.SpAccessToken = SpAccessToken;
                            config.SpCurrentSiteUrl = SpCurrentSiteUrl;
                            // Configured subsites are appended in the form
                            // "value,override,push,pull", and only this configuration-based list
                            // is stored in the cache.
                            results.AddRange(config.GetSelectedSubsites("").Result.Select(s => $"{s.Value},{s.OverrideEnabled},{s.PushEnabled},{s.PullEnabled}").ToList());
                            AppManager.Caching.Add(serverrelativeurltokeyname, results, false);
                        }
                        else
                        {
                            GetRecursiveWebs(ctx, web, ref results);
                            if (AppSettings.OverrideSubsites)
                            {
                                var config = ObjectFactory.Resolve<IDssConfig>();
                                config.SpAccessToken = SpAccessToken;
                                config.SpCurrentSiteUrl = SpCurrentSiteUrl;
                                var siteConfigurations = config.GetSelectedSubsites("").Result;
                                if (siteConfigurations != null && siteConfigurations.Count > 0)
                                {
                                    var results2 = new List<string>();
                                    foreach (var result in results)
                                    {
                                        var parts = result.Split(',');
                                        var sc = siteConfigurations.Find(p => p.SiteId == parts[0]);
                                        // An entry with more than three comma parts is taken to
                                        // already carry flags and is kept unchanged. A plain
                                        // three-part entry whose SiteId has a configuration gets
                                        // ",override,push,pull" appended, e.g. "id,sites/a,Team"
                                        // becomes "id,sites/a,Team,True,False,True".
                                        if (parts.Length > 3)
                                            results2.Add(result);
                                        else if (sc != null)
                                            results2.Add($"{result},{sc.OverrideEnabled},{sc.PushEnabled},{sc.PullEnabled}");
                                        else
                                            results2.Add(result);
                                    }
                                    results = results2;
                                }
                            }
                        }
                    }
                    
                    return results.Clone() as List<string>;
                }
                catch (Exception e)
                {
                    TraceEvents.Log.Error(e.ToString());
                    throw;
                }
            }
        }

        /// <summary>
        /// Always walks the whole web tree from SharePoint and then stores the result under a
        /// per-user key.
        /// </summary>
        public List<string> GetAllWebsForSite()
        {
            string serverrelativeurltokeyname = InterChangeKeys.GetWithRootSiteIdNoLanguage("GetAllWebsForSite", GetCurrentUser().LoginName, SpCurrentSiteUrl);
            AppManager.Caching.Get<List<string>>(serverrelativeurltokeyname, false);

            var results = new List<string>();
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    var web = GetRootWeb(ctx);
                    string siteId = GetSiteCollectionId(ctx);
                    ctx.Load(web, website => website.Title, website => website.Id, website => website.ServerRelativeUrl);
                    ctx.ExecuteQuery("ContentTypeService.GetAllWebsForSite");
                    // Uses the same "siteId,relativeUrl,title" entry form as GetAllWebs, with the
                    // root web first and the subwebs appended by the recursive walk.
                    results.Add(siteId + "," + web.ServerRelativeUrl.TrimStart('/') + "," + web.Title);

                    GetRecursiveWebs(ctx, web, ref results);
                }
                // The cache entry is written only after the context is disposed and the full walk
                // has succeeded. Any exception skips the write and is rethrown.
                AppManager.Caching.Add(serverrelativeurltokeyname, results, false);

                return results.Clone() as List<string>;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e.ToString());
                throw;
            }
        }
    }
}
