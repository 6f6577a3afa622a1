/*
 * Loads SharePoint list metadata and settings, and runs CAML searches over one or more lists,
 * caching each result. GetListResponse and GetListSettings look up a cache key and return a clone
 * on a hit. On a miss they open a client context, load the list, build the result, store it and
 * return another clone, so callers never hold the cached instance. GetListResponse builds its
 * property set from the list's first content type plus chosen fields of named content types, and
 * falls back to all list fields if that fails. SearchAsync serves each criteria item from cache or
 * queues a SearchParallel task, awaiting the queued tasks in batches over one shared context and
 * web, then tags, caches and collects the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using AutoMapper;
using Microsoft.SharePoint.Client;
using System.Collections.Concurrent;
using System.Diagnostics;
using Zenlatro.Logging;

namespace Zenlatro.Interchange.Services
{
	public partial class ContentTypeService : BaseService, IContentTypeService
	{
		public ListResponse GetListResponse(string listName, string siteId = "", string siteUrl = null)
		{
			// The key combines the list's id cache key with siteId but not the language, so one
			// cached response serves every language.
			var cacheKey = AppCachingKeys.GetWithSiteIdNoLanguage("GetListResponse", GetListIdCacheKey(listName), siteId);
			var cachedResponse = AppManager.Caching.Get<ListResponse>(cacheKey); 
			
			// A clone is returned so callers cannot change the cached object.
			if (cachedResponse != null) return (ListResponse) cachedResponse.Clone();
			
			try
			{
				// An app-only context is used when the user service asks for the application
				// context. Otherwise the current context is used when siteUrl is empty, or a new
				// one for siteUrl. The using block disposes it.
				using (ClientContext ctx = UserServiceInstance.UseApplicationContext() ? GetAppOnlyClientContext(siteUrl) : string.IsNullOrEmpty(siteUrl) ? GetClientContext() : CreateClientContext(siteUrl))
				{
					var web = GetWeb(ctx, listName);

					// A non-empty siteId replaces the web that was found by list name.
					if (!string.IsNullOrEmpty(siteId))
					{
						web = GetWebById(ctx, siteId);
					}
					List spList = null;
					// The list is looked up by title only when both siteId and siteUrl are given;
					// GetSpListByLocation takes web by ref and may replace it.
					if(!string.IsNullOrEmpty(siteId) && !string.IsNullOrEmpty(siteUrl))
					{
						spList = web.GetListByTitle(listName);
					}
					else
					{
						spList = GetSpListByLocation(listName, ref web);
					}
					// One round trip loads every list property used below; the fields of each
					// content type need the second query further down.
					ctx.Load(spList, l => l.Fields,
						l => l.Id, l => l.Title, l => l.RootFolder, l => l.BaseTemplate,
						l => l.EnableAttachments, l => l.ContentTypesEnabled, l => l.ContentTypes, l => l.ItemCount, l => l.RootFolder.ServerRelativeUrl);

					ctx.ExecuteQuery("ContentTypeService.GetListResponse");

					List<SPPropertyInfo> props = null;

					if (spList.ContentTypesEnabled)
					{
						TraceEvents.Log.Info($"List {listName}  has ContentTypesEnabled = TRUE, Loading Content Types");
						try
						{
							// Field loads for every content type are queued and then fetched
							// together in a single ExecuteQuery.
							foreach (var ct in spList.ContentTypes)
							{
								ctx.Load(ct.Fields);
							}
							ctx.ExecuteQuery("ContentTypeService.GetListResponse(2)");
							TraceEvents.Log.Debug($"List {listName}  has ContentTypesEnabled = TRUE, Content Types Loaded");
							TraceEvents.Log.Debug($"List {listName}  has ContentTypesEnabled = TRUE, Default Content Type = {spList.ContentTypes.First().Name}");

							// The first content type is taken as the default, and its fields form
							// the base property set. With no content types First throws, and the
							// catch below rebuilds props from the list fields.
							props = GetProperties(spList.ContentTypes.First().Fields);

							TraceEvents.Log.Debug($"List {listName}  has ContentTypesEnabled = TRUE, Got Props for Default Content Type = {spList.ContentTypes.First().Name}");

							TraceEvents.Log.Debug($"List {listName}  has ContentTypesEnabled = TRUE, Getting ID Prop for List = {listName}");

							// The list-level field whose EntityPropertyName is "id" in any case is
							// mapped and appended. If no such field exists, First throws and the
							// fallback applies.
							props.Add(AutoMapperConfig.AkMapper.Map<Field,SPPropertyInfo>(spList.Fields.Where(f => f.EntityPropertyName.Equals("id", StringComparison.CurrentCultureIgnoreCase)).First()));

							TraceEvents.Log.Debug($"List {listName}  has ContentTypesEnabled = TRUE, Added ID Prop for List = {listName}");

							var hasPersonaCType = spList.ContentTypes.Any(ct => ct.Name.Equals("ZenlatroPersona", StringComparison.CurrentCultureIgnoreCase));
							if (hasPersonaCType)
							{
								var ctPersona = spList.ContentTypes.Where(ct => ct.Name.Equals("ZenlatroPersona", StringComparison.CurrentCultureIgnoreCase))
									.FirstOrDefault();
								if (ctPersona != null) 
								{
									TraceEvents.Log.Debug($"Persona Enabled - List {listName}  has ContentTypesEnabled = TRUE, Getting ZenlatroPersona Content Type Properties");
									var propsTemp = GetProperties(ctPersona.Fields);
									// Only the field titled "Persona" is taken from
									// ZenlatroPersona, not all of that content type's fields.
									props.AddRange(propsTemp.Where(prop => prop.Title.Equals("Persona", StringComparison.CurrentCultureIgnoreCase)));
									TraceEvents.Log.Debug($"Persona Enabled - List {listName}  has ContentTypesEnabled = TRUE, Added ZenlatroPersona Content Type Properties");
								}
								else
								{
									TraceEvents.Log.Error($"Persona Enabled - List {listName}  has ContentTypesEnabled = TRUE, ZenlatroPersona Content Type - Not Found");
								}
							}
							var ctSearch = spList.ContentTypes.Where(ct => ct.Name.Equals("ZenlatroSearch", StringComparison.CurrentCultureIgnoreCase))
								.FirstOrDefault();
							if (ctSearch != null) 
							{
								TraceEvents.Log.Debug($"Search Enabled - List {listName}  has ContentTypesEnabled = TRUE, Getting ZenlatroSearch Content Type Properties");
								var propsTemp = GetProperties(ctSearch.Fields);
								// Only "FriendlyUrlSearch" is taken from ZenlatroSearch. A list
								// without that content type simply gets no search property.
								props.AddRange(propsTemp.Where(prop => prop.Title.Equals("FriendlyUrlSearch", StringComparison.CurrentCultureIgnoreCase)));
								TraceEvents.Log.Debug($"Search Enabled - List {listName}  has ContentTypesEnabled = TRUE, Added ZenlatroSearch Content Type Properties");
							}
							var langId = Context.LanguageId;
							// Whether the list is language neutral is decided from its name alone;
							// neutral lists get no language fields.
							var isLanguageNeutralList = ViewHelperUtility.IsListLanguageNeutral(listName);
							if (!isLanguageNeutralList)
							{
								TraceEvents.Log.Debug($"ML Enabled - List {listName}  has ContentTypesEnabled = TRUE, Finding ZenlatroLanguage Content Type");
								var ctLang =
									spList.ContentTypes.Where(ct => ct.Name.Equals("ZenlatroLanguage", StringComparison.CurrentCultureIgnoreCase))
										.FirstOrDefault();
								if (ctLang != null) 
								{
									TraceEvents.Log.Debug($"ML Enabled - List {listName}  has ContentTypesEnabled = TRUE, Getting ZenlatroLanguage Content Type Properties");
									var propsTemp = GetProperties(ctLang.Fields);
									// From ZenlatroLanguage, every field whose title starts with
									// "Ak" is added. The comparison is culture-sensitive and
									// case-sensitive.
									props.AddRange(propsTemp.Where(prop => prop.Title.StartsWith("Ak")));
									TraceEvents.Log.Debug($"ML Enabled - List {listName}  has ContentTypesEnabled = TRUE, Added ZenlatroLanguage Content Type Properties");
								}
								else
								{
									TraceEvents.Log.Error($"ML Enabled - List {listName}  has ContentTypesEnabled = TRUE, ZenlatroLanguage Content Type - Not Found");
								}
							}
						}
						catch (Exception e)
						{
							// Any failure in the content-type path drops the partly built props
							// and uses all list fields instead.
							TraceEvents.Log.Error(e.ToString());
							TraceEvents.Log.Info($"Falling back to ContentTypesEnabled = FALSE");
							props = GetProperties(spList.Fields);
						}
					}
					else
					{
						TraceEvents.Log.Info($"List {listName} has ContentTypesEnabled = FALSE");
						props = GetProperties(spList.Fields);
					}
					// ServerUrl joins the server URL with the root folder's server-relative URL.
					cachedResponse = new ListResponse
					{
						Id = spList.Id.ToString(),
						Name = spList.Title,
						Properties = props,
						RootFolderName = spList.RootFolder.Name,
						Template = spList.BaseTemplate.ToString(),
						EnableAttachments = spList.EnableAttachments,
						ServerUrl = GetServerUrl() + spList.RootFolder.ServerRelativeUrl,
						ItemCount = spList.ItemCount
					};
				}
			}
			catch (Exception e)
			{
				TraceEvents.Log.Error(e.ToString());
				throw;
			}
			// Exceptions are rethrown before this line, so a failed load is never cached.
			AppManager.Caching.Add(cacheKey, cachedResponse);

			return (ListResponse) cachedResponse.Clone();
		}

		/// <summary>
		/// An empty name returns a new ListSettings without contacting SharePoint or the cache.
		/// </summary>
		public ListSettings GetListSettings(string listName)
		{
			if (string.IsNullOrEmpty(listName)) return new ListSettings();
			var cacheKey = AppCachingKeys.GetWithSiteId("GetListSettings", GetListIdCacheKey(listName));
			var cachedResponse = AppManager.Caching.Get<ListSettings>(cacheKey);

			if (cachedResponse != null) return (ListSettings) cachedResponse.Clone();
			
			try
			{
				using (ClientContext ctx = GetClientContext())
				{
					var targetWebFullUrl = CoreUtility.GetSubsiteId();
					// The root web is used only when a subsite id is set and CheckIfRootSiteObject
					// holds for the list; otherwise the current web is used.
					var web = !string.IsNullOrEmpty(targetWebFullUrl) && CheckIfRootSiteObject(listName) ? GetRootWeb(ctx) : GetWeb(ctx);
					var list = GetSpListByLocation(listName, ref web);
					ctx.Load(list);
					ctx.ExecuteQuery("ContentTypeService.GetListSettings");

					// AutoMapper maps the loaded list to ListSettings, and that object is what
					// gets cached.
					cachedResponse = AutoMapperConfig.AkMapper.Map<List, ListSettings>(list);
				}

				AppManager.Caching.Add(cacheKey, cachedResponse);
				return (ListSettings) cachedResponse.Clone();
			}
			catch (Exception e)
			{
				TraceEvents.Log.Error(e.ToString());
				throw;
			}
		}
		
		/// <summary>
		/// Uncached here: it resolves the web from SiteId or from the list name, then delegates to
		/// the overload that takes the context and web. The context is disposed once that returns.
		/// </summary>
		public CamlQueryResponse<List<Item>> Search(CamlQueryCriteria criteria)
		{
			using (ClientContext ctx = GetClientContext())
			{
				var web = string.IsNullOrEmpty(criteria.SiteId) ? GetWeb(ctx, criteria.ListName) : GetWebById(ctx, criteria.SiteId);
				ctx.Load(web);
				return Search(criteria, ctx, web);
			}
		}
		
		public async Task<List<CamlQueryResponse<List<Item>>>> SearchAsync(List<CamlQueryCriteria> criteriaList, Paging paging, string siteId = "", string siteURL = "")
		{
			AssertConfigValid(Context.Config);

			var responseList = new List<CamlQueryResponse<List<Item>>>();
			ClientContext ctx = null;
			Stopwatch watch = new Stopwatch();
			// The user's login name is part of every cache key, so cached search results are per
			// user.
			var currentUser = GetCurrentUser();
			List<Task<Tuple<string, CamlQueryCriteria, CamlQueryResponse<List<Item>>>>> tasks = new List<Task<Tuple<string, CamlQueryCriteria, CamlQueryResponse<List<Item>>>>>();

			try
			{
				watch.Start();
				// One context and web are shared by all parallel searches, and the finally block
				// disposes the context only after every batch has been awaited.
				ctx = string.IsNullOrEmpty(siteURL) ? GetClientContext() : CreateClientContext(siteURL);
				var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
				
				for (int loaded = 0, i = 0; i < criteriaList.Count; i++)
				{
					var criteriaItem = criteriaList[i];
					SetHttpContext();
					// The criteria are cloned so that setting Paging does not change the caller's
					// object; paging then becomes part of the cache key.
					var criteria = (CamlQueryCriteria)criteriaItem.Clone();
					criteria.Paging = paging;
					var key = SearchCachingKeys.GetWithSiteId(criteria, criteria.ListName, currentUser.LoginName, siteId);
					var result = AppManager.Caching.Get<CamlQueryResponse<List<Item>>>(key);
					if (result != null)
					{
						// Hits are added at once and misses only at a flush, so responseList order
						// can differ from criteriaList order.
						responseList.Add((CamlQueryResponse<List<Item>>)result.Clone());
					}
					else
					{
						tasks.Add(SearchParallel(key, criteria, ctx, web, siteId, siteURL));
					}

					// A batch is flushed when the pending task count reaches MaxThreadConcurrency,
					// the last criteria item has been handled, or MaxListOnParallelLoad is about to
					// be reached. For example, with a limit of 4
					// and 10 criteria that all miss the cache, there are three flushes: 4, 4 and
					// 2.
					if (tasks.Count >= AppSettings.MaxThreadConcurrency || i + 1 == criteriaList.Count || loaded + 1 >= AppSettings.MaxListOnParallelLoad)
					{
						var results = await Task.WhenAll(tasks);

						foreach (var task in results)
						{
							// Each item is tagged with the list name from the criteria that
							// produced it.
							task.Item3.RelevantResults.ForEach(
								x =>
									x.Fields.Add(new ItemField("SharePoint.ListName", task.Item2.ListName)));
							var fileDir = task.Item3.DefaultViewUrl;
							if (!string.IsNullOrWhiteSpace(fileDir))
							{
								// This keeps DefaultViewUrl up to its second slash: for
								// "/Lists/News/AllItems.aspx", IndexOf("/", 1) is 6, giving
								// "/Lists".
								fileDir = fileDir.Substring(0, fileDir.IndexOf("/", 1, StringComparison.Ordinal));
								task.Item3.RelevantResults.ForEach(
								x =>
									x.Fields.Add(new ItemField("SharePoint.FileDir", fileDir)));
							}

							if(task.Item3 != null)
							{
								SetHttpContext();
								// The result is cached under the key it was searched with, and its
								// items already carry the added fields.
								AppManager.Caching.Add(task.Item1, task.Item3);
								responseList.Add(task.Item3);
							}
						}
						// Clearing the list makes the next flush await only tasks queued after
						// this batch.
						tasks.Clear();
					}
					// loaded counts every criteria item, hit or miss. With MaxListOnParallelLoad 3
					// and five criteria, items 0 to 2 are handled and flushed at i = 2, then the
					// loop stops and the last two are ignored.
					if (++loaded >= AppSettings.MaxListOnParallelLoad) break;
				}
			}
			catch (Exception e)
			{
				TraceEvents.Log.Error(e);
				throw;
			}
			finally
			{
				ctx?.Dispose();
			}
			watch.Stop();
			// The elapsed time runs from context creation through the last batch.
			TraceEvents.Log.Info($"Total Elapsed search time for the viewURL Search(List<CamlQueryCriteria> criteriaList, Paging paging) is {watch.ElapsedMilliseconds}");
			return (List<CamlQueryResponse<List<Item>>>)responseList.Clone();
		}

		/// <summary>
		/// The key and criteria travel with the result so the batch loop can tag and cache it;
		/// siteId is passed to the base search.
		/// </summary>
		private async Task<Tuple<string, CamlQueryCriteria, CamlQueryResponse<List<Item>>>> SearchParallel(string key, CamlQueryCriteria criteria, ClientContext ctx, Web web, string siteId = null, string siteUrl = null)
		{
			SetHttpContext();
			var searchResult = await base.SearchAsync(criteria, ctx, web, siteId);
			return new Tuple<string, CamlQueryCriteria, CamlQueryResponse<List<Item>>>(key, criteria, searchResult);
		}
	}
}
