using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Zenlatro.Common;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Utilities;

namespace Zenlatro.Infrastructure.SharePoint
{
    /// <summary>
    /// Base of the services: the web lookups every service shares. The services say how a web is
    /// found by list name or id.
    /// </summary>
    public abstract class ContextHelper
    {
        public abstract Web GetWeb(ClientContext ctx, string listName);

        public abstract Web GetWebById(ClientContext ctx, string siteId);

        /// <summary>
        /// Adds "webId,title" for every web below the given one, depth first.
        /// </summary>
        protected void GetRecursiveWebs(ClientContext ctx, Web web, ref List<string> results)
        {
            var subWebs = web.GetSubwebsForCurrentUser(new SubwebQuery());
            ctx.Load(subWebs, webs => webs.Include(w => w.Id, w => w.Title));
            ctx.ExecuteQuery();
            foreach (var subWeb in subWebs)
            {
                results.Add(subWeb.Id + "," + subWeb.Title);
                GetRecursiveWebs(ctx, subWeb, ref results);
            }
        }

        /// <summary>
        /// Adds every web below the given one, depth first, as a site: piped site|web id,
        /// "relative url,title" and absolute URL.
        /// </summary>
        protected void GetRecursiveWebs(ClientContext ctx, Web web, ref List<SPSite> results)
        {
            var subWebs = web.GetSubwebsForCurrentUser(new SubwebQuery());
            ctx.Load(ctx.Site, s => s.Id);
            ctx.Load(subWebs, webs => webs.Include(w => w.Id, w => w.Title, w => w.ServerRelativeUrl, w => w.Url));
            ctx.ExecuteQuery();
            foreach (var subWeb in subWebs)
            {
                results.Add(new SPSite
                {
                    SiteId = CoreUtility.GetPipedFormatSiteIdWebId(ctx.Site.Id.ToString(), subWeb.Id.ToString()),
                    SiteRelativeUrl = subWeb.ServerRelativeUrl.TrimStart('/') + "," + subWeb.Title,
                    SiteAbsoluteUrl = subWeb.Url
                });
                GetRecursiveWebs(ctx, subWeb, ref results);
            }
        }

        /// <summary>
        /// The web of the given site id, or the context's own web when no id is given or it names
        /// no web.
        /// </summary>
        protected Web GetWebByIdFromGraphIfPresent(ClientContext ctx, string siteId)
        {
            var web = string.IsNullOrEmpty(siteId) ? null : GetWebById(ctx, siteId);
            if (web == null)
            {
                web = ctx.Web;
                ctx.Load(web);
            }
            return web;
        }

        /// <summary>
        /// Lists kept on the root site are read from the root web, others from the given web.
        /// </summary>
        protected Web GetWebFromSPOContextByListName(Web web, string listName)
        {
            if (!AppSettings.RootSiteObjects.Contains(listName, StringComparer.OrdinalIgnoreCase))
            {
                return web;
            }
            var ctx = (ClientContext)web.Context;
            ctx.Load(ctx.Site.RootWeb);
            return ctx.Site.RootWeb;
        }
    }
}
