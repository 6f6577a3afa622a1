using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Repository;
using Zenlatro.Common.Utilities;
using Zenlatro.Infrastructure.SharePoint;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Interfaces.ActivityStreams;
using Zenlatro.Interchange.Core.Interfaces.AppInsights;
using Zenlatro.Interchange.Core.Interfaces.Comments;
using Zenlatro.Interchange.Core.Interfaces.CosmosDb;
using Zenlatro.Interchange.Core.Interfaces.Notifications;
using Zenlatro.Interchange.Core.Interfaces.Reactions;
using Zenlatro.Interchange.Core.Interfaces.Repository;
using Zenlatro.Interchange.Core.Interfaces.Stepper;
using Zenlatro.Interchange.Core.Interfaces.UserPreferences;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Services.Core;
using Zenlatro.Interchange.Services.OAuth2;
using Zenlatro.Logging;
using Microsoft.SharePoint.Client;
using OfficeDevPnP.Core;
using IState = Zenlatro.Common.Interfaces.IState;

namespace Zenlatro.Interchange.Services
{
    public abstract partial class BaseService : ContextHelper, IBaseService, IInterchangeConnection
    {
        /// <summary>
        /// Empty by default rather than null; GetServiceInstance copies this value into child
        /// services only when it is non-empty.
        /// </summary>
        public string SpAccessToken { get; set; } = "";
        public string SpCurrentSiteUrl { get; set; } = "";

        /// <summary>
        /// ApplicationPhysicalPath is null outside ASP.NET hosting, so the application domain's
        /// base directory is used instead, for example when running in a test host or a console
        /// process.
        /// </summary>
        protected readonly string PreReqXml = Path.Combine(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath
                                               ?? AppDomain.CurrentDomain.BaseDirectory,
                                               "prereq.xml");
        /// <summary>
        /// The whole combined path is lowercased, including the configured temp upload folder.
        /// </summary>
        protected readonly string AadFilePath = Path.Combine(AppSettings.TempUploadPath, "aadusers.xml").ToLower();

        private string _spUrl = "";
        private static List<string> regexList;

        /// <summary>
        /// The ThreadContext field initializer runs before this body, so the current request is
        /// already captured when SubSite is resolved.
        /// </summary>
        protected BaseService()
        {
            SubSite = CoreUtility.GetSubsiteId(true);
            TraceEvents.Log.Debug("Base Service constructor " + (String.IsNullOrEmpty(SubSite) ? "Subsite is null" : SubSite));
        }

        #region Properties
        /// <summary>
        /// Unlike the members below, this is resolved with ObjectFactory.Resolve, not with the
        /// current Context. The site URL and token are copied once, even when empty, and
        /// DoNotUpdateCookies is not copied. Later changes to this instance's values do not reach
        /// the cached user service.
        /// </summary>
        protected IUserService UserServiceInstance
        {
            get
            {
                if (_userService == null)
                {
                    _userService = ObjectFactory.Resolve<IUserService>();
                    _userService.SpCurrentSiteUrl = SpCurrentSiteUrl;
                    _userService.SpAccessToken = SpAccessToken;
                }
                return _userService;
            }
        }
        /// <summary>
        /// Each of these is created on first read through GetServiceInstance, so the site URL,
        /// token and cookie flag in effect at that moment are copied; later changes are not passed
        /// on to an instance already cached.
        /// </summary>
        protected IContentTypeService ContentTypeServiceInstance => _ContentTypeService ?? (_ContentTypeService = GetServiceInstance<IContentTypeService>());
        protected ISecurityService SecurityServiceInstance => _securityService ?? (_securityService = GetServiceInstance<ISecurityService>());
        protected IAppService AppServiceInstance => _appService ?? (_appService = GetServiceInstance<IAppService>());
        protected ICollaborationService CollabServiceInstance => _collabService ?? (_collabService = GetServiceInstance<ICollaborationService>());
        protected IAppRepository AppDalService => _appDalService ?? (_appDalService = GetServiceInstance<IAppRepository>());
        protected IWorkflowService WorkflowServiceInstance => _workflowService ?? (_workflowService = GetServiceInstance<IWorkflowService>());
        protected IConfigurationService ConfigurationServiceInstance => _configService ?? (_configService = GetServiceInstance<IConfigurationService>());
        protected IListService ListServiceInstance => _listService ?? (_listService = GetServiceInstance<IListService>());
        protected IPersonaService PersonaServiceInstance => _personaService ?? (_personaService = GetServiceInstance<IPersonaService>());
        protected ITermStoreService TermStoreServiceInstance => _termStoreService ?? (_termStoreService = GetServiceInstance<ITermStoreService>());
        protected IConnectorService ConnectorServiceInstance => _connectorService ?? (_connectorService = GetServiceInstance<IConnectorService>());

        /// <summary>
        /// These stepper members are built from the current Context only; unlike
        /// GetServiceInstance, they are not given the site URL or access token.
        /// </summary>
        protected IStepperPlansService StepperPlansService => _stepperPlansService ?? (_stepperPlansService = ObjectFactory.Get<IStepperPlansService>(Context));
        protected IStepperInstancesService StepperInstancesService => _stepperInstancesService ?? (_stepperInstancesService = ObjectFactory.Get<IStepperInstancesService>(Context));
        protected IStepperPlansRepository StepperPlansRepository => _stepperPlansRepository ?? (_stepperPlansRepository = ObjectFactory.Get<IStepperPlansRepository>(Context));
        protected IStepperInstancesRepository StepperInstancesRepository => _stepperInstancesRepository ?? (_stepperInstancesRepository = ObjectFactory.Get<IStepperInstancesRepository>(Context));

        /// <summary>
        /// This shares its backing field with UserPreferencesService below, so whichever property
        /// is read first creates the single instance that both return.
        /// </summary>
        protected IUserPreferencesService UserPreferencesServiceInstance => _userPreferencesService ?? (_userPreferencesService = ObjectFactory.Get<IUserPreferencesService>(Context));
        /// <summary>
        /// This shares its backing field with UserPreferencesRepository below, so both properties
        /// return the same instance.
        /// </summary>
        protected IUserPreferencesRepository UserPreferencesRepositoryInstance => _userPreferencesRepository ?? (_userPreferencesRepository = ObjectFactory.Get<IUserPreferencesRepository>(Context));

        protected IEventSubscriptionsRepository EventSubscriptionsRepository => _eventSubscriptionsRepository ?? (_eventSubscriptionsRepository = ObjectFactory.Get<IEventSubscriptionsRepository>(Context));
        protected IEventSubscriptionsService EventSubscriptionsService => _eventSubscriptionsService ?? (_eventSubscriptionsService = ObjectFactory.Get<IEventSubscriptionsService>(Context));

        protected IActionHistoryRepository ActionHistoryRepository => _actionHistoryRepository ?? (_actionHistoryRepository = ObjectFactory.Get<IActionHistoryRepository>(Context));
        protected IActivityStreamRepository ActivityStreamRepository => _activityStreamRepository ?? (_activityStreamRepository = ObjectFactory.Get<IActivityStreamRepository>(Context));
        protected IActivityStreamService ActivityStreamService => _activityStreamService ?? (_activityStreamService = ObjectFactory.Get<IActivityStreamService>(Context));

        protected IUsersRepository UsersRepository => _usersRepository ?? (_usersRepository = ObjectFactory.Get<IUsersRepository>(Context));

        protected INotificationsRepository NotificationsRepository => _notificationsRepository ?? (_notificationsRepository = ObjectFactory.Get<INotificationsRepository>(Context));
        protected INotificationsService NotificationsService => _notificationsService ?? (_notificationsService = ObjectFactory.Get<INotificationsService>(Context));

        protected ICommentsRepository CommentsRepository => _commentsRepository ?? (_commentsRepository = ObjectFactory.Get<ICommentsRepository>(Context));
        protected ICommentsService CommentsService => _commentsService ?? (_commentsService = ObjectFactory.Get<ICommentsService>(Context));


        protected IReactionsRepository ReactionsRepository => _reactionsRepository ?? (_reactionsRepository = ObjectFactory.Get<IReactionsRepository>(Context));
        protected IReactionsService ReactionsService => _reactionsService ?? (_reactionsService = ObjectFactory.Get<IReactionsService>(Context));

        /// <summary>
        /// Same fields as UserPreferencesRepositoryInstance and UserPreferencesServiceInstance
        /// above; no second instance is created.
        /// </summary>
        protected IUserPreferencesRepository UserPreferencesRepository => _userPreferencesRepository ?? (_userPreferencesRepository = ObjectFactory.Get<IUserPreferencesRepository>(Context));
        protected IUserPreferencesService UserPreferencesService => _userPreferencesService ?? (_userPreferencesService = ObjectFactory.Get<IUserPreferencesService>(Context));

        protected ICosmosDbRepository CosmosDbRepository => _cosmosDbRepository ?? (_cosmosDbRepository = ObjectFactory.Get<ICosmosDbRepository>(Context));
        protected ICosmosDbService CosmosDbService => _cosmosDbService ?? (_cosmosDbService = ObjectFactory.Get<ICosmosDbService>(Context));
        protected IServiceNowService ServiceNowService => _serviceNowService ?? (_serviceNowService = ObjectFactory.Get<IServiceNowService>(Context));

        protected IAppInsightsRepository AppInsightsRepository => _appInsightsRepository ?? (_appInsightsRepository = ObjectFactory.Get<IAppInsightsRepository>(Context));
        protected IAppInsightsService AppInsightsService => _appInsightsService ?? (_appInsightsService = ObjectFactory.Get<IAppInsightsService>(Context));

        protected IQueueService QueueService => _queueService ?? (_queueService = ObjectFactory.Get<IQueueService>(Context));

        /// <summary>
        /// Backing field for Context; it may be replaced by the Context setter or by
        /// RefreshContext.
        /// </summary>
        private ApplicationContext _context;

        private IEventSubscriptionsService _eventSubscriptionsService;
        private IEventSubscriptionsRepository _eventSubscriptionsRepository;
        private IActionHistoryRepository _actionHistoryRepository;
        private IActivityStreamService _activityStreamService;
        private IActivityStreamRepository _activityStreamRepository;
        private IUsersRepository _usersRepository;
        private INotificationsService _notificationsService;
        private INotificationsRepository _notificationsRepository;
        private ICommentsService _commentsService;
        private ICommentsRepository _commentsRepository;
        private IReactionsRepository _reactionsRepository;
        private IReactionsService _reactionsService;
        private IUserPreferencesRepository _userPreferencesRepository;
        private IUserPreferencesService _userPreferencesService;

        private ICosmosDbService _cosmosDbService;
        private ICosmosDbRepository _cosmosDbRepository;
        private IServiceNowService _serviceNowService;
        private IAppInsightsService _appInsightsService;
        private IAppInsightsRepository _appInsightsRepository;
        private IQueueService _queueService;

        /// <summary>
        /// These backing fields are protected, unlike the rest, so derived classes can read or
        /// assign them directly and bypass the lazy getters.
        /// </summary>
        protected IAppRepository _appDalService;
        protected IAppService _appService;
        protected ICollaborationService _collabService;
        protected IContentTypeService _ContentTypeService;
        protected ISecurityService _securityService;
        protected IUserService _userService;
        protected IWorkflowService _workflowService;
        private IConfigurationService _configService;
        private IListService _listService;
        private IPersonaService _personaService;
        private ITermStoreService _termStoreService;
        private IConnectorService _connectorService;
        private IStepperPlansService _stepperPlansService;
        private IStepperInstancesService _stepperInstancesService;
        private IStepperPlansRepository _stepperPlansRepository;
        private IStepperInstancesRepository _stepperInstancesRepository;
        #endregion

        public bool DoNotUpdateCookies { get; set; }

        /// <summary>
        /// Captured when the instance is created, on the request thread. SetHttpContext later
        /// restores it on thread-pool threads, where HttpContext.Current would otherwise be null.
        /// </summary>
        protected HttpContext ThreadContext = HttpContext.Current;

        /// <summary>
        /// The property pattern matches only when _context is non-null and its Config is non-null.
        /// Otherwise a fresh context with settings is fetched and stored, so a context assigned
        /// without Config is replaced on the next read.
        /// </summary>
        public ApplicationContext Context
        {
            get => 
            _context is {Config: { }}
            ? _context 
            : _context = ObjectFactory.GetContextWithSettings();
            set => _context = value;
        }

        /// <summary>
        /// Replaces the context unconditionally. Collaborators already created keep the context
        /// they were built with.
        /// </summary>
        public void RefreshContext()
        {
            _context = ObjectFactory.GetContextWithSettings();
        }

        protected string SubSite;

        #region Methods

        public ClientContext GetClientContext()
        {
            return CreateClientContext();
        }

        /// <summary>
        /// Only fills HttpContext.Current when it is empty; an existing context on the calling
        /// thread is never overwritten.
        /// </summary>
        protected void SetHttpContext()
        {
            HttpContext.Current = HttpContext.Current ?? ThreadContext;
        }

        /// <summary>
        /// The cache holds the encrypted file text, not the plain text, so decryption with the
        /// path-specific salt runs on every call. When useCache is false the file is always read
        /// and the result is not added to the cache, but an existing cache entry is left in place.
        /// </summary>
        protected static string GetDecryptedFileContent(string fullPath, bool useCache = true)
        {
            string key = InterChangeKeys.GetDecryptedFileKey(fullPath);
            string content = AppManager.Caching.Get<string>(key);
            if (content == null || !useCache)
            {
                string raw = AppManager.FileService.ReadAllText(fullPath);                
                // The cache entry is added with a dependency on the file path.
                var cacheDependency = new CacheDependencyParam(fullPath);
                if (useCache)
                    AppManager.Caching.Add(key, raw, cacheDependency);
                content = raw;
            }
            return AppManager.CryptoService.Decrypt(content, CoreUtility.GetSalt(fullPath));
        }

        /// <summary>
        /// Uses the same salt derivation as GetDecryptedFileContent, so a file written here can be
        /// read back there with the same path.
        /// </summary>
        protected static void SaveEncryptedFileContent(System.Xml.XmlDocument xmlDoc, string fullPath)
        {
            AppManager.FileService.WriteAllText(
                AppManager.CryptoService.Encrypt(xmlDoc.OuterXml, CoreUtility.GetSalt(fullPath)),
                fullPath
            );
        }
        #endregion
        #region Helper Methods
        private static string GetAdminResourceId(string tenantUrl)
        {
            return tenantUrl.Replace(".sharepoint.com", "-admin.sharepoint.com");
        }

        private static bool IsTenantSiteUrl(string siteUrl)
        {
            var resourceId = TenantProvider.GetConfig()?.SharePointResourceId;
            return Uri.TryCreate(siteUrl, UriKind.Absolute, out var site)
                   && Uri.TryCreate(resourceId, UriKind.Absolute, out var tenant)
                   && string.Equals(site.Scheme, tenant.Scheme, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(site.Host, tenant.Host, StringComparison.OrdinalIgnoreCase)
                   && site.Port == tenant.Port;
        }

        /// <summary>
        /// Get access token for sharepoint based on tenant, user id and session id
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="userId"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        /// <remarks>TenantKey, UserId and SessionId are persistent cookies, which need to move to local storage and to be retrieve while background process or background job for office 365 apps.</remarks>
        protected string GetSpToken(string tenantId = "", string userId = "", string sessionId = "",bool adminToken = false)
        {
            try
            {
                // Admin token requests restore the captured request context up front, before the
                // cookie reads below.
                if (adminToken) SetHttpContext();
                // Each empty argument falls back to its cookie, so a background caller must pass
                // all three values explicitly when no request cookies exist.
                userId = string.IsNullOrEmpty(userId) ? AppManager.Cookie.GetValue(AppSettings.OAuth.UserId) : userId;
                sessionId = string.IsNullOrEmpty(sessionId) ? AppManager.Cookie.GetValue(AppSettings.OAuth.SessionId) : sessionId;
                tenantId = string.IsNullOrEmpty(tenantId) ? AppManager.Cookie.GetValue(AppSettings.OAuth.TenantKey) : tenantId;

                // The cache key depends only on user and session, not on tenant or on adminToken,
                // so one cached UserToken holds both the regular and the admin token.
                var cacheKey = AppSettings.OAuth.GetKey(userId, sessionId);

                //check if token is available in cache
                var userToken = AppManager.Caching.Get<UserToken>(cacheKey);
                // A single ExpireAt is shared by both tokens. The cached entry is used only while
                // it is later than the cut-off returned by TokenSafeInterval; otherwise the token
                // is obtained again.
                if (userToken != null &&
                    userToken.ExpireAt.ToUniversalTime() > AppSettings.OAuth.TokenSafeInterval())
                {
                    TraceEvents.Log.Debug("Found valid token for tenant = " + tenantId + " / user = " + userId +
                                          " / sessionId = " + sessionId);

                    return CommonUtility.ParseTokenResponse(adminToken ? userToken.SharePointAdminToken : userToken.SharePointToken);
                }

                TraceEvents.Log.Debug(
                    $"Generating token for tenant = {tenantId} / user = {userId} / sessionId = {sessionId} / adminToken = {adminToken}");

                var config = TenantProvider.GetConfig();
                // For admin requests the resource is the tenant admin host derived by
                // GetAdminResourceId.
                var resourceId = adminToken? GetAdminResourceId(config.SharePointResourceId): config.SharePointResourceId;
                // Background user with a client certificate configured: a token is requested from
                // the tenant directly and returned as is. This path neither reads nor writes the
                // cache or the token repository.
                if (userId == "OAuth:Background" && !string.IsNullOrEmpty(TenantProvider.GetConfig().ClientAssertionCertificate))
                {
                    TraceEvents.Log.Debug("Generating token for tenant = " + TenantProvider.GetConfig().TenantId +
                                          " / resourceId = " + resourceId + " / user = " + userId +
                                          " / sessionId = " + sessionId);
                    string spAccessToken = "";
                    // Task.Run followed by Wait blocks this thread until the async call finishes;
                    // any exception arrives wrapped in an AggregateException and reaches the catch
                    // below.
                    Task.Run(async () =>
                    {
                        SetHttpContext();
                        spAccessToken =
                            await Zenlatro.Interchange.Services.Core.Authentication.GetSharePointAccessToken(TenantProvider.GetConfig().TenantId, resourceId);
                    }).Wait();
                    return spAccessToken;
                }
                             
                TraceEvents.Log.Debug("GetSpToken => subsiteId = " + CoreUtility.GetSubsiteId() +  " userId = " + userId +
                   " / sessionId = " + sessionId);

                // The token repository is scoped to the current subsite id.
                IRepository<UserToken> userTokenRepository =
                    ObjectFactory.Get<IRepository<UserToken>>(CoreUtility.GetSubsiteId());

                var userQueryContext = new UserTokenQueryContext
                {
                    UserId = userId,
                    SessionId = sessionId
                };
                // Loads the persisted token record for this user and session; the refresh token
                // parsed next comes from it.
                Task.Run(async () =>
                {
                    SetHttpContext();
                    userToken = await userTokenRepository.GetAsync(userQueryContext);
                }).Wait();
                TraceEvents.Log.Debug("GetSpToken Task.Run:SetHttpContext(1)");
                // Extracts the refresh_token field from the stored token response for whichever
                // token kind is requested.
                var spRefreshToken = CommonUtility.ParseTokenResponse(adminToken? userToken.SharePointAdminToken : userToken.SharePointToken, "refresh_token");
                var client = new OAuth2Client(config);
                var postValues = new NameValueCollection();
                TokenResponse spResponse = new TokenResponse();

                // A pooled service account with no refresh token gets a token by credential, using
                // the password stored under its user id. Every other case, including an empty
                // refresh token for a user not in the pool, goes through the refresh-token
                // request.
                if (string.IsNullOrEmpty(spRefreshToken) && AppSettings.ServiceAccountPool.Credential.Count > 0 && CommonUtility.GetServicePoolAccounts().Contains(userQueryContext.UserId))
                {
                    Task.Run(async () =>
                    {
                        SetHttpContext();
                        spResponse =
                            await client.QueryCredentialTypeToken(resourceId,
                                userQueryContext.UserId, AppSettings.ServiceAccountPool.Credential[userQueryContext.UserId]);
                    }).Wait();
                    TraceEvents.Log.Debug("GetSpToken Task.Run:SetHttpContext(2)");
                }
                else {
                    Task.Run(async () => {
                        SetHttpContext();
                        spResponse = await client.QueryAccessToken(postValues, spRefreshToken, resourceId, "");
                    }).Wait();
                    TraceEvents.Log.Debug("GetSpToken Task.Run:SetHttpContext(3)");
                }

                // On a null response or an empty token, the stored record and the cache are left
                // unchanged and the caller receives an empty string.
                if (spResponse == null || string.IsNullOrEmpty(spResponse.Token))
                {
                    return "";
                }
                // Setting ExpireAt here also moves the expiry used for the other token kind kept
                // in the same record.
                userToken.ExpireAt = spResponse.ExpireAt;
                if (adminToken)
                {
                    userToken.SharePointAdminToken = spResponse.Token;
                }
                else {
                    userToken.SharePointToken = spResponse.Token;
                }
                // Persists the updated record before the cache is refreshed, so a later cache miss
                // reloads the new token from the repository.
                Task.Run(async () =>
                {
                    SetHttpContext();
                    await userTokenRepository.UpdateAsync(userToken);
                }).Wait();
                TraceEvents.Log.Debug("GetSpToken Task.Run:SetHttpContext(4)");
                //update cache
                TraceEvents.Log.Debug("Generated token for tenant = " + tenantId + " / user = " + userId + " / sessionId = "
                                      + sessionId);
                AppManager.Caching.Add(cacheKey, userToken);
                // Returns the newly stored token through the same parsing used on the cache hit
                // path.
                return CommonUtility.ParseTokenResponse(adminToken ? userToken.SharePointAdminToken : userToken.SharePointToken);
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("GetSpToken Called with userid" + userId + ";sessionid" + sessionId, ex);
                // The error is logged with user and session, then rethrown unchanged to the
                // caller.
                throw;
            }
        }

        /// <summary>
        /// Resolves T with the current Context. For IBaseService implementations, the site URL and
        /// token are copied only when non-empty, so the child keeps its own defaults otherwise,
        /// while the cookie flag is always copied.
        /// </summary>
        private T GetServiceInstance<T>()
        {
            var instance = ObjectFactory.Get<T>(Context);
            if (instance is IBaseService srv)
            {
                if (!string.IsNullOrEmpty(SpCurrentSiteUrl))
                {
                    srv.SpCurrentSiteUrl = SpCurrentSiteUrl;
                }

                if (!string.IsNullOrEmpty(SpAccessToken))
                {
                    srv.SpAccessToken = SpAccessToken;
                }

                srv.DoNotUpdateCookies = DoNotUpdateCookies;
            }
            return instance;
        }



        /// <summary>
        /// Gets the client context that uses the app-only access token.
        /// </summary>
        /// <param name="siteUrl"></param>
        /// <returns></returns>
        protected ClientContext GetAppOnlyClientContext(string siteUrl = "")
        {
            try
            {
                // A subsite url from the cookie is used only when a subsite id was resolved at
                // construction and the url is on the tenant's own scheme, host and port. Any other
                // non-empty value is logged and ignored, and the siteUrl argument is kept.
                if (!string.IsNullOrWhiteSpace(SubSite))
                {
                    var subSiteUrl = AppManager.Cookie.GetValue(AppSettings.SubSiteUrl);
                    if (IsTenantSiteUrl(subSiteUrl))
                    {
                        siteUrl = subSiteUrl;
                    }
                    else if (!string.IsNullOrEmpty(subSiteUrl))
                    {
                        TraceEvents.Log.Debug("GetAppOnlyClientContext => sub site url outside tenant host ignored");
                    }
                }
                //Quick attempt to resolve site url if its null. This wont impact the code since rest of the code is highly dependent on sp current site url.
                if (String.IsNullOrEmpty(siteUrl)) { siteUrl = !string.IsNullOrWhiteSpace(SpCurrentSiteUrl) ? SpCurrentSiteUrl : CoreUtility.ResolveSiteAddress(siteUrl); }

                TraceEvents.Log.Debug("GetAppOnlyClientContext => AppSettings.GetBackgroundUser() " + AppSettings.GetBackgroundUser());
                // Only the background user takes the bearer-token path; any other user falls
                // through to the app-only or default context at the end.
                if (AppSettings.GetBackgroundUser() == "OAuth:Background")
                {
                    TraceEvents.Log.Debug("GetAppOnlyClientContext(2) => AppSettings.GetBackgroundUser() " + AppSettings.GetBackgroundUser());
                    // The background SharePoint url from session state is used only if every
                    // earlier step left siteUrl empty.
                    if (!string.IsNullOrEmpty(AppManager.SessionState.Get<string>(InterChangeKeys.BackgroundSharePointUrl)))
                    {
                        TraceEvents.Log.Debug("GetAppOnlyClientContext(3) => AppManager.SessionState.Get<string>(InterChangeKeys.BackgroundSharePointUrl) " + AppManager.SessionState.Get<string>(InterChangeKeys.BackgroundSharePointUrl));
                        if (string.IsNullOrEmpty(siteUrl))
                        {
                            siteUrl = AppManager.SessionState.Get<string>
                            (InterChangeKeys.BackgroundSharePointUrl);
                            TraceEvents.Log.Debug("GetAppOnlyClientContext(4) => siteUrl " + siteUrl);
                        }
                    }
                    TraceEvents.Log.Debug("GetAppOnlyClientContext(5) => before GetSpToken");
                    // The tenant config's background processor key is passed as the session id, so
                    // the token is cached and persisted under the background user with that key.
                    var token = GetSpToken(AppSettings.GetTenantId(),
                    AppSettings.GetBackgroundUser(), AppSettings.GetTenantConfig().BackgroundProcessorKey); ;
                    TraceEvents.Log.Debug("GetAppOnlyClientContext(6) => after GetSpToken");
                    if (!string.IsNullOrEmpty(token))
                    {
                        var ctx = new ClientContext(siteUrl);
                        // The handler runs before every request made through this context, so the
                        // same captured token is sent for the context's whole lifetime.
                        ctx.ExecutingWebRequest +=
                            (s, e) => e.WebRequestExecutor.WebRequest.Headers.Add("Authorization", "Bearer " + token);
                        return ctx;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed; execution continues to the fallback below
                // with whatever siteUrl had been set before the failure.
                TraceEvents.Log.Error(e);
            }

            // When the app-only id or secret is missing, the default client context is used
            // instead.
            return string.IsNullOrEmpty(AppSettings.GetTenantConfig().SharePointAppOnlyAppId) ||
                   string.IsNullOrEmpty(AppSettings.GetTenantConfig().SharePointAppOnlyAppSecret)
                ? GetClientContext()
                : TokenHelper.GetClientContextWithAccessToken(siteUrl, GetConfiguredAppOnlyAccessToken(siteUrl));
        }

        #endregion
    }
}
