/*
 * Runs a CAML search of one SharePoint list on behalf of a BaseService. ServicesFacade creates a
 * ServicesFacadeScope on first use and keeps it; the scope holds a ListSearch bound back to the
 * same service. CamlQuerySearch finds the list by GUID or title and builds or takes the CAML view.
 * It then loads the items, the list fields, the user's effective permissions and the web URL in
 * one round trip, skips to the requested page and hands each row to the service's EnumerateItems
 * to fill the result list, which comes back with a count and the timing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.SharePoint.Client;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Interchange.Core.Entities.Item;

namespace Zenlatro.Interchange.Services
{
    public abstract partial class BaseService
    {
        /// <summary>
        /// Backing field for ServicesFacade; null until the first access.
        /// </summary>
        private ServicesFacadeScope _servicesFacade;

        /// <summary>
        /// The searches the services share; they run as this service (its context and user).
        /// </summary>
        protected ServicesFacadeScope ServicesFacade => _servicesFacade ?? (_servicesFacade = new ServicesFacadeScope(this));

        /// <summary>
        /// Groups the shared searches; each one is created once, when the scope is built.
        /// </summary>
        protected class ServicesFacadeScope
        {
            internal ServicesFacadeScope(BaseService service)
            {
                SearchList = new ListSearch(service);
            }

            public ListSearch SearchList { get; }
        }

        /// <summary>
        /// CAML search of one list (criteria.ListName, a title or an id).
        /// </summary>
        protected class ListSearch
        {
            /// <summary>
            /// The owning service, whose EnumerateItems and GetCount the search calls.
            /// </summary>
            private readonly BaseService _service;

            internal ListSearch(BaseService service)
            {
                _service = service;
            }

            /// <summary>
            /// The page of items the criteria ask for (all matches without paging) with the total
            /// count when asked; ListCount is 0 when the user may not read the list.
            /// </summary>
            public CamlQueryResponse<List<Item>> CamlQuerySearch(Web web, ClientContext ctx, CamlQueryCriteria criteria)
            {
                var stopwatch = Stopwatch.StartNew();
                // A ListName that parses as a GUID is looked up by id; anything else is taken as a
                // title.
                var list = Guid.TryParse(criteria.ListName, out Guid id) ? web.Lists.GetById(id) : web.Lists.GetByTitle(criteria.ListName);
                var paging = criteria.Paging;
                // A PageIndex below 1 counts as 1. Example: PageSize 10 and PageIndex 0 give a row
                // limit of 10; without paging the limit is 5000.
                var rowLimit = paging == null ? 5000 : paging.PageSize * Math.Max(paging.PageIndex, 1);
                // A QueryText given by the caller is sent as it is, so the row limit above applies
                // only to a view built from the criteria.
                var query = new CamlQuery { ViewXml = string.IsNullOrEmpty(criteria.QueryText) ? CamlQueryRequestBuilder.Build(criteria, rowLimit).QueryText : criteria.QueryText };
                if (!string.IsNullOrEmpty(criteria.FolderServerRelativeUrl))
                {
                    // Limits the query to that folder of the list.
                    query.FolderServerRelativeUrl = criteria.FolderServerRelativeUrl;
                }
                var items = list.GetItems(query);
                var fields = list.Fields;
                // These loads share the single ExecuteQuery below, so the search costs one round
                // trip.
                ctx.Load(list, l => l.EffectiveBasePermissions);
                ctx.Load(items);
                ctx.Load(fields);
                ctx.Load(web, w => w.Url);
                ctx.ExecuteQuery("ServicesFacade.SearchList.CamlQuerySearch");

                // Without explicitly selected fields, every field of the list is mapped, by
                // internal name.
                var selectFields = criteria.SelectFields != null && criteria.SelectFields.Count > 0
                    ? criteria.SelectFields.Select(p => p.Name).ToList()
                    : fields.Select(f => f.InternalName).ToList();
                // Rows of earlier pages are skipped here, on the client. Example: PageSize 10 and
                // PageIndex 3 fetch 30 rows and skip 20.
                var skip = paging == null ? 0 : paging.PageSize * (Math.Max(paging.PageIndex, 1) - 1);
                var result = new List<Item>();
                foreach (var item in items.Skip(skip))
                {
                    // Each row goes to EnumerateItems along with the result list, the selected
                    // names, the web's URL and the loaded fields.
                    _service.EnumerateItems(item, null, result, selectFields, new Uri(web.Url), fields, ctx, criteria.CheckAllowMultipleValuesField);
                }
                // Without FetchCount the count is only the size of this page, not the total number
                // of matches.
                var count = criteria.FetchCount ? _service.GetCount(criteria, ctx, web, list) : result.Count;
                stopwatch.Stop();
                // ListCount is a flag, 1 or 0, showing whether the current user may view the
                // list's items; QueryText gives back the view XML that was actually sent.
                return new CamlQueryResponse<List<Item>>("", result, count, stopwatch.ElapsedMilliseconds)
                {
                    ListCount = list.EffectiveBasePermissions.Has(PermissionKind.ViewListItems) ? 1 : 0,
                    QueryText = query.ViewXml
                };
            }
        }
    }
}
