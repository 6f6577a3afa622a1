/*
 * Runs one synchronization pass for every tenant of a configured environment. For each tenant,
 * users, groups, memberships, profile pictures, preferences and personas are read from that
 * tenant's sync source, mapped, and written as actions to a shared queue that other processes
 * drain. The constructor builds per-tenant dictionaries, but the queue, tables, preference source,
 * persona client and bookmark come from the first tenant only, so every tenant shares them. Run
 * walks the tenants in order, and each stage writes its items, then a Completed marker, then
 * blocks in MonitorQueueState until the queue drains or cancellation is requested. ProcessUsers
 * and ProcessGroups fill _processedIds and _groupPropertiesCache, which ProcessPersonas and
 * ProcessUserGroupMembership read later, so the stage order in Run matters.
 */
using Zenlatro.Common;
using Zenlatro.Common.Exceptions;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.NoSql;
using Zenlatro.Common.Entities.Query.Sql;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Entities.Azure;
using Zenlatro.PeopleSync.Core.Entities.M365;
using Zenlatro.PeopleSync.Core.Implementation;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using Serilog;
using System.Net.NetworkInformation;
using System.Reflection;
using User = Zenlatro.PeopleSync.Core.Entities.Azure.User;
using QueryParameters = System.Object;



namespace Zenlatro.PeopleSync.Core;


public partial class SyncTask
{
    /// <summary>
    /// Single work queue built from the first tenant's storage settings. Every stage writes to it
    /// for every tenant, and MonitorQueueState polls it after switching its queue type.
    /// </summary>
    private readonly IPeopleSyncQueue _action;
    /// <summary>
    /// Maps a normalized alias to the serialized source user for users whose mapped attributes
    /// exceeded MaxAttributeAllowedSize. Such users get no UserSync action. Because the dictionary
    /// uses Add, a second oversized user with the same alias in this instance's lifetime throws,
    /// and Run's catch then ends that tenant's pass.
    /// </summary>
    private readonly Dictionary<string, string> _attributesExceededUsers = new Dictionary<string, string>();
    /// <summary>
    /// One persona source per tenant. In this file it is read only in the constructor, to load the
    /// exceeded-attributes file.
    /// </summary>
    private readonly Dictionary<string, IPeopleSyncPersona> _blobContainers = new Dictionary<string, IPeopleSyncPersona>();
    /// <summary>
    /// Collects provider user container names in Run for tenants with SQL configuration where
    /// ClearCache is not disabled.
    /// </summary>
    private readonly List<string> _clearUserCache = new List<string>();
    /// <summary>
    /// Bytes of the embedded default user photo, loaded once at construction.
    /// </summary>
    private readonly byte[] _defaultProfilePicture;
    private readonly string _environment;
    /// <summary>
    /// Shared bookmark store, built from the first tenant's request. It supplies sync start and
    /// end, per-entity last-sync times, pending ids and the cancellation flag.
    /// </summary>
    private readonly BookmarkAdmin _bookmark;
    /// <summary>
    /// Raw source ids of users and groups queued by this instance. The list is never cleared, so it
    /// accumulates across tenants. ProcessPersonas iterates it, which means it sees group ids as
    /// well as user ids.
    /// </summary>
    private readonly List<string> _processedIds = new List<string>();

    /// <summary>
    /// Per tenant, the path of the exceeded-attributes JSON file. If GetTableName returns T for
    /// tenant X, the path is T\X.json.
    /// </summary>
    private readonly Dictionary<string, string> _exceededAttributes = new Dictionary<string, string>();
    /// <summary>
    /// Per tenant, true only when the users table is Azure table storage and the
    /// exceeded-attributes file has non-empty text at construction time.
    /// </summary>
    private readonly Dictionary<string, bool> _exceedAttributeFileStatus = new Dictionary<string, bool>();
    /// <summary>
    /// Maps a group id to the flattened mapped properties from the latest ProcessGroups call.
    /// ProcessUserGroupMembership uses it before falling back to the group table or the source.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string,object>> _groupPropertiesCache = new Dictionary<string, Dictionary<string, object>>();

    /// <summary>
    /// Per-tenant sync requests, keyed by tenant id. Run looks each one up in _tenantIds order.
    /// </summary>
    private readonly Dictionary<string, SyncRequest> _syncRequests = new Dictionary<string, SyncRequest>();
    /// <summary>
    /// Per-tenant source clients that supply users, groups, memberships and nested groups.
    /// </summary>
    private readonly Dictionary<string, ISyncSource> _syncSources = new Dictionary<string, ISyncSource>();
    /// <summary>
    /// Tenant ids in configuration order. This order is the order Run processes tenants in.
    /// </summary>
    private readonly List<string> _tenantIds = new List<string>();
    /// <summary>
    /// Holds an entry only for tenants with a FrontEndStorageConnection. ProcessUsers and
    /// ProcessProfilePicture treat a missing entry as null.
    /// </summary>
    private readonly Dictionary<string, IPeopleSyncProfilePictureStorage> _profilePictureStorage = new Dictionary<string, IPeopleSyncProfilePictureStorage>();
    
    /// <summary>
    /// Per-tenant persona definitions, computed once in the constructor. ProcessPersonas skips a
    /// tenant whose list is null or empty.
    /// </summary>
    private readonly Dictionary<string, List<PersonaInfo>> _personas = new Dictionary<string, List<PersonaInfo>>();
    /// <summary>
    /// Holds queues only for tenants with TrackUserPersonaChange set. StorePersonaChange indexes
    /// into it by request.TenantId.
    /// </summary>
    private readonly Dictionary<string, IPeopleSyncQueue> _userChangeQueues = new Dictionary<string, IPeopleSyncQueue>();


    /// <summary>
    /// Shared users table from the first tenant. Its IsAzureTableStorage result gates the merge
    /// task, the exceeded-file status and the removal of oversized entries.
    /// </summary>
    private readonly IPeopleSyncStorage _userTable;
    private readonly IPeopleSyncStorage _groupTable;
    private readonly IPeopleSyncStorage _userGroupTable;
    private readonly IPeopleSyncStorage _nestedGroupTable;
    private readonly IPeopleSyncStorage _userPersonaTable;
    private readonly IPeopleSyncUserPreference _userPreferences;
    private readonly IPeopleSyncPersona _personaClient;
    /// <summary>
    /// Minutes passed to the queue's IsEmpty check in MonitorQueueState. Defaults to 40 when
    /// DequeueProcessRunTime is unset.
    /// </summary>
    private int _queueRunTimeInMins;
    /// <summary>
    /// Building the object does blocking I/O: it lists and reads persona blobs and reads the
    /// exceeded-attributes file for every tenant. A failure there surfaces from the constructor.
    /// </summary>
    public SyncTask(Configuration configuration, string environment)
    {
        _environment = environment;

        _queueRunTimeInMins = configuration.DequeueProcessRunTime ?? 40;

        // First throws InvalidOperationException when no environment has this name, so
        // construction fails.
        EnvironmentConfiguration environmentConfiguration = configuration.Environments.First(p => p.Name == environment);

        // Lets the shared resources below be created from the first tenant's request only; later
        // tenants reuse them.
        bool first = true;
        foreach (TenantConfiguration tenant in environmentConfiguration.TenantConfigurations)
        {
            SyncRequest request = Utility.GetSyncRequest(configuration, environment, tenant.TenantId, true);
            _tenantIds.Add(tenant.TenantId);
            // Tenant ids must be unique in the configuration. A repeated id makes Dictionary.Add
            // throw ArgumentException during construction.
            _syncRequests.Add(tenant.TenantId, request);
            _syncSources.Add(tenant.TenantId, Utility.GetSyncSource(request));



            // Only the first tenant's connection strings, queue name and table names are used for
            // the queue, tables, preferences, persona client and bookmark.
            if (first)
            {
                _action = Utility.GetQueueSource(
                                            request.SyncConfiguration,
                                            Utility.GetQueueProperties(
                                                    request.StorageConfiguration.AzureStorageConnectionString,
                                                    request.SyncConfiguration.QueueItemVisibilityTimeoutInMin,
                                                    request.StorageConfiguration.QueueName
                                                )
                                        );

                _userTable = Utility.GetStorageSource(
                                                request.SyncConfiguration,
                                                request,
                                                request.StorageConfiguration.TableName.Users,
                                                request.StorageConfiguration.TableIdentity.Users
                                            );

                _groupTable = Utility.GetStorageSource(
                                                request.SyncConfiguration,
                                                request,
                                                request.StorageConfiguration.TableName.Groups,
                                                request.StorageConfiguration.TableIdentity.Groups
                                            );

                _userGroupTable = Utility.GetStorageSource(
                                                request.SyncConfiguration,
                                                request,
                                                request.StorageConfiguration.TableName.UserGroups,
                                                request.StorageConfiguration.TableIdentity.UserGroups
                                            );

                _nestedGroupTable = Utility.GetStorageSource(
                                                request.SyncConfiguration,
                                                request,
                                                request.StorageConfiguration.TableName.NestedGroups,
                                                request.StorageConfiguration.TableIdentity.NestedGroups
                                            );

                _userPersonaTable = Utility.GetStorageSource(
                                            request.SyncConfiguration,
                                            request,
                                            request.StorageConfiguration.TableName.Persona,
                                            request.StorageConfiguration.TableIdentity.Persona
                                        );

                _userPreferences = Utility.GetUserPreferenceSource(
                                                    request.SyncConfiguration,
                                                    request,
                                                    "akuserpreferences"
                                                );

                // Shared persona client. GetPersonas for every tenant and ProcessPersonas both use
                // it rather than the per-tenant _blobContainers entry.
                _personaClient = Utility.GetPersonaSource(request.SyncConfiguration, request.StorageConfiguration);

                _bookmark = new BookmarkAdmin(request);

                first = false;
            }

            // A separate persona source per tenant, built the same way, used to read that tenant's
            // exceeded-attributes file.
            _blobContainers.Add(
                        tenant.TenantId,
                        Utility.GetPersonaSource(request.SyncConfiguration, request.StorageConfiguration)
                    );

            // .Result blocks until the personas are listed and parsed. An exception here ends
            // construction.
            _personas.Add(
                    tenant.TenantId,
                    GetPersonas(request, tenant.TenantId, _personaClient).Result
                );

			if (tenant.FetchOptions.TrackUserPersonaChange)
			{
				// Change queues use the fixed queue name "user-changes" with the tenant's own
				// storage connection string.
				_userChangeQueues.Add(
						tenant.TenantId,
						Utility.GetQueueSource(
								request.SyncConfiguration,
								Utility.GetQueueProperties(
										request.StorageConfiguration.AzureStorageConnectionString,
										request.SyncConfiguration.QueueItemVisibilityTimeoutInMin,
										"user-changes"
									)
							)
					);
			}

            // Picture storage is registered only when a front-end connection string exists, so
            // picture stages do nothing for other tenants.
            if (!string.IsNullOrEmpty(tenant.FrontEndStorageConnection))
            {
                _profilePictureStorage.Add(
                        tenant.TenantId,
                        Utility.GetProfilePictureStorageSource(
                                request.SyncConfiguration,
                                tenant.FrontEndStorageConnection,
                                Zenlatro.Common.Constants.ProfilePictureContainerName
                            )
                    );
            }


           


            //User
            _exceededAttributes.Add(
                                tenant.TenantId,
                                Utility.GetTableName(
                                        request.StorageConfiguration.TableName.Users,
                                        request.StorageConfiguration
                                    ) + "\\" + request.TenantConfiguration.TenantId + ".json"
                            );

            // The && short-circuits, so the blob is read only when the shared users table is Azure
            // table storage. Otherwise the status is false without any I/O.
            _exceedAttributeFileStatus.Add(
                                    tenant.TenantId,
                                    (
                                        _userTable.IsAzureTableStorage()
                                            &&
                                        !string.IsNullOrEmpty(
                                                _blobContainers[tenant.TenantId]
                                                                .ReadText(
                                                                            tenant.TenantId,
                                                                            _exceededAttributes[tenant.TenantId]
                                                                        )
                                                                .Result
                                            )
                                    )
                                );


        }
        // Loaded after every tenant is registered, so a missing resource fails construction even
        // when all tenants succeeded.
        _defaultProfilePicture = GetDefultProfilePicture();
    }

    /// <summary>
    /// Lists the persona blobs under the tenant's prefix and loads each persona's JSON. It builds a
    /// document query that returns the tenant's PersonaUserProperties, translated to storage field
    /// names through Fields.Get. A persona is kept only when the builder produces a non-null
    /// expression. The selected columns are computed once and shared by every PersonaInfo returned.
    /// </summary>
    static async Task<List<PersonaInfo>> GetPersonas(SyncRequest config, string tenantId, IPeopleSyncPersona personaClient)
    {
        List<PersonaInfo> result = new List<PersonaInfo>();
        Dictionary<string, DateTime> personaBlobs = await personaClient.ListPersonas(tenantId, Utility.GetPersonaBlobPrefix(tenantId, false));

        string[] selectedColumns = config.TenantConfiguration
            .FetchPropertyList
            .PersonaUserProperties
            .Select(s => config.StorageConfiguration.Fields.Get(s))
            .ToArray();

        foreach (var persona in personaBlobs)
        {
            // The persona is fetched by its blob key, with "0" as the first argument.
            var personaJson = await personaClient.GetPersona("0", persona.Key);

            // "c" is the alias the builder uses for the document in the generated query text.
            Zenlatro.Common.Interfaces.IQueryRequestBuilder<DocumentDbQueryRequest> builder = new DocumentDbQueryRequestBuilder(personaJson, "c");

            HashSet<PropertyExpression> properties = new HashSet<PropertyExpression>();

            // Every selected storage column becomes a string property the query returns.
            foreach (string col in selectedColumns)
            {
                properties.Add(new StringPropertyExpression(col));
            }

            builder.AddReturnProperties(properties);

            // Build returns the query text and, through the out parameter, the filter expression
            // parsed from the persona JSON.
            var query = builder.Build(out Expression expression);


            // A persona whose JSON yields no filter expression is dropped and never evaluated in
            // ProcessPersonas.
            if (expression != null)
            {
                result.Add(new PersonaInfo
                {    
                    Name = Utility.GetPersonaName(persona.Key),
                    SiteId = Utility.GetSiteId(persona.Key, tenantId),
                    Path = persona.Key,
                    SelectedColumns = selectedColumns,
                    Query = query.QueryText,
                    Expression = expression,
                });
            }
        }

        return result;
    }


    /// <summary>
    /// Reads the embedded user photo into a byte array sized to the stream length.
    /// </summary>
    private static byte[] GetDefultProfilePicture()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The name must match the embedded resource exactly. Otherwise GetManifestResourceStream
        // returns null and reading its Length throws.
        var resourceName = "Zenlatro.PeopleSync.Core.userphoto.png";
        using (Stream stream = assembly.GetManifestResourceStream(resourceName))
        {
            byte[] result = new byte[stream.Length];
            // Reads the whole resource in one Read call into the pre-sized buffer.
            stream.Read(result, 0, (int)stream.Length);
            return result;
        }
    }

    /// <summary>
    /// Processes tenants one after another, each inside its own try block. A failure in any stage
    /// logs the error and moves on to the next tenant without writing that tenant's sync end. After
    /// all tenants, the queue container check runs regardless of how many tenants failed.
    /// </summary>
    public async Task Run()
    {
        foreach (string tenant in _tenantIds)
        {
            SyncRequest request = _syncRequests[tenant];

            try
            {
                // Sync start is written only when none is recorded, so a pass that failed earlier
                // keeps its original start until a sync end is written.
                DateTime? syncStart = _bookmark.GetSyncStart(tenant);
                if (syncStart == null)
                    await _bookmark.WriteSynStart(tenant);

                Log.Information($"Syncing user and membership started for tenant : {tenant}");

                //Users
                await ProcessUsers(request, tenant);

                // The users table merge runs right after users are queued and before groups, so
                // the later stages see the merged user data.
                if (_userTable.IsAzureTableStorage())
                    _userTable.RunMergeStorageTask();


                Log.Information($"Syncing users information completed");

                //Groups
                await ProcessGroups(request, tenant);

                Log.Information($"Syncing groups information completed");

                // Membership is processed only when both the user-group and group tables are Azure
                // table storage. ProcessUserGroupMembership casts _groupTable to
                // IPeopleSyncStorageEntityRead<GroupEntity> for its fallback read.
                if (_userGroupTable.IsAzureTableStorage() && _groupTable.IsAzureTableStorage())
				{
					Log.Information($"Started processing user group membership");
					await ProcessUserGroupMembership(request, tenant);
					Log.Information($"Processing user group membership completed");
				}

			
                //User picture
                await ProcessProfilePicture(request, tenant);



                //User Preference
                if (request.StorageConfiguration.TableName.Preference.HasValue())
                {

                    // Runs only when a preference table name is configured. ProcessUserPreferences
                    // then checks the remaining conditions.
                    await ProcessUserPreferences(request, tenant);
                }
                

                //Persona
                await ProcessPersonas(request, tenant);

                // SQL-backed tenants have their provider user container recorded unless ClearCache
                // sync is disabled.
                if (request.StorageConfiguration.SQLConfiguration != null && !request.SyncConfiguration.DisableSynchronization.ContainsKey(SyncEntities.ClearCache))
                {
                    _clearUserCache.Add(Utility.GetProviderUserContainer(request, tenant));

                }

                // StorePersonaChange reads the SQL configuration and this tenant's change queue.
                // The constructor creates the queue under the same flag, but a null
                // SQLConfiguration fails here and lands in the catch.
                if (request.TenantConfiguration.FetchOptions.TrackUserPersonaChange)
                {
                    await StorePersonaChange(request);

                }

                Log.Information($"Syncing groups membership completed for tenant : " + tenant);


                // Reached only when every stage above completed without throwing.
                await _bookmark.WriteSyncEnd(tenant);
            }
            catch (Exception ex)
            {
                // The tenant id goes to the information log, while the message and stack trace go
                // to the error log.
                Log.Information($"Exception occurred for tenant : {tenant}, see error log for more details.");
                Log.Error($"{ex.Message} \n {ex.StackTrace}");
            }
        }


        // Runs once after the tenant loop, even if every tenant failed.
        await _action.CheckAndCreateContainer();
        Log.Information($"People sync synchronization tasks completed");
    }


    /// <summary>
    /// Fetches changed users, or all users when no user bookmark exists. Each user is mapped to a
    /// storage entity and written as a UserSync action, followed by Completed markers for the
    /// profile, membership and persona queues. It also feeds other stages: it fills _processedIds
    /// for ProcessPersonas, records oversized users, can queue manager placeholder updates, and
    /// streams persona-change lines when tracking is on.
    /// </summary>
    private async Task ProcessUsers(SyncRequest request, string tenant)
    {
        // A disabled user sync returns before any queue marker is written, so no Completed markers
        // are sent for this tenant's user queues.
        if (request.SyncConfiguration.DisableSynchronization.ContainsKey(SyncEntities.User))
        {
            Log.Information($"User sync disabled");
            return;
        }

        Log.Information($"Syncing users information started");

        //Get the last synced time
        DateTime? lastSyncTime = _bookmark.GetBookmark(tenant, SyncEntities.User);
        //If last sync time is null then do a full sync
        int fetchType = lastSyncTime == null ? (int)UserFetchTypes.FullFetch : (int)UserFetchTypes.Sync;


        Log.Information($"Getting users from source");

        //Get updated users from source
        List<User> users = await _syncSources[tenant]
                                        .GetUsers(
                                            request.TenantConfiguration,
                                            lastSyncTime,
                                            _bookmark.YetToProcessIds(tenant, SyncEntities.User)
                                        );

        // Debug mode logs the raw count before any user is skipped for a missing alias or
        // oversized attributes.
        if (_syncRequests[tenant].SyncConfiguration.Debug)
        {
            Log.Information($"Actual received users : {users.Count}");
        }


        // Mapping metadata depends on fetchType, so full and incremental fetches can map different
        // attributes.
        MappingMetaData meta = Utility.GetMappingMetadata(request.Mapping, request.UserAttributes, fetchType);
        MapperManager mapper = new MapperManager(meta);
        // The constraint collection is keyed by FetchMetaData. Only the
        // AttributeExceedResponseSize check is consulted below.
        IAttributeConstrain constrains = Utility.GetAttributeCollection();



        // On incremental runs, start markers with no payload are written for ProfileSync,
        // MembershipSync and PersonaSync before any user item. Full fetches skip them.
        // Picture-only mode writes no markers at all.
        if (fetchType != (int)UserFetchTypes.FullFetch)
        {
            if (!request.TenantConfiguration.FetchOptions.ProcessOnlyProfilePictureList)
            {
                await _action.Write(
                                QueueOperation.User,
                                QueueOperationType.ProfileSync,
                                tenant,
                                null
                            );

                await _action.Write(
                            QueueOperation.User,
                            QueueOperationType.MembershipSync,
                            tenant,
                            null
                        );

                await _action.Write(
                    QueueOperation.User,
                    QueueOperationType.PersonaSync,
                    tenant,
                    null
                );
            }
            

            // The preference start marker needs a preference source, not picture-only mode, a
            // preference table name and EnablePreferenceIndexing, all on an incremental run.
            if (_userPreferences != null && !request.TenantConfiguration.FetchOptions.ProcessOnlyProfilePictureList && request.StorageConfiguration.TableName.Preference.HasValue() && request.SyncConfiguration.EnablePreferenceIndexing)
            {
                await _action.Write(
                            QueueOperation.User,
                            QueueOperationType.UserPreferenceSync,
                            tenant,
                            null
                        );
            }
        }


        // Null when the tenant has no picture storage. It is used only by the picture-only branch
        // below.
        var pictureBlobContainer = _profilePictureStorage.ContainsKey(tenant)
                                ? _profilePictureStorage[tenant]
                                : null;


        // Batch size for persona-change lines is read from DequeueProcessRunTime, or 1000 when
        // unset. With 1000, ResetMemoryStream is called after the 1000th, 2000th and later lines.
        int userChangesCount = _syncRequests[tenant].SyncConfiguration .DequeueProcessRunTime ?? 1000;
        int curCount = 0;
        // The in-memory writer collects one JSON line per user only when TrackUserPersonaChange is
        // on. The final call after the loop passes true.
        StreamWriter stream = new StreamWriter(
                                new MemoryStream(),
                                Zenlatro.Common.Constants.SyncDefaultEncoding
                            );
        foreach (var user in users)
        {
            // Converts the source user into the provider's property set, then maps it with the
            // metadata chosen for this fetch type.
            var entity = mapper.GetObject(Utility.GetUserProperties(user, Utility.GetProviderName(request.SyncConfiguration.SourceProvider)));
            var aliasProperty = (StringProperty)entity.GetProperty(request.StorageConfiguration.Fields.Alias);



            // Users with no alias value are skipped entirely: no queue write, no picture and no
            // entry in _processedIds.
            if (string.IsNullOrEmpty(aliasProperty.Value))
                continue;

            // A null normalized key also skips the user, the same as an empty alias.
            var normalizedAliasKey = Utility.GetNormalizedAliasKey(aliasProperty.Value);
            if (normalizedAliasKey == null)
                continue;


            // Picture-only mode downloads and stores the user's picture and skips every other
            // step, so no UserSync action is queued and the id is not recorded.
            if (request.TenantConfiguration.FetchOptions.ProcessOnlyProfilePictureList)
            {
                await DownloadAndSaveProfilePicture(pictureBlobContainer, tenant, user.Id, normalizedAliasKey);
                continue;
            }


            // Loads the user's preferences under the same three conditions as the preference
            // markers.
            if (_userPreferences != null && request.StorageConfiguration.TableName.Preference.HasValue() && request.SyncConfiguration.EnablePreferenceIndexing)
                _userPreferences.Load(normalizedAliasKey);

            // Each user gets a change line that adds the UserPersonaSite constant and deletes
            // nothing.
            if (request.TenantConfiguration.FetchOptions.TrackUserPersonaChange)
            {
                stream.WriteLine(JsonConvert.SerializeObject(new PersonaChangeRequest(){ Alias = normalizedAliasKey, Added = new HashSet<string> { Zenlatro.Common.Constants.UserPersonaSite }, Deleted = null }));
                curCount++;
                // Equality is checked after the increment, so a batch holds exactly
                // userChangesCount lines before the stream is reset.
                if (curCount == userChangesCount)
                {
                    Utility.ResetMemoryStream(ref stream);
                    curCount = 0;
                }
            }

            // The size check runs only if the constraint collection provides
            // AttributeExceedResponseSize.
            if (constrains.ContainsKey(FetchMetaData.AttributeExceedResponseSize))
            {
                bool exceedsLimit = constrains[FetchMetaData.AttributeExceedResponseSize](
                                            entity,
                                            request.SyncConfiguration.MaxAttributeAllowedSize
                                        );

                // An oversized user is remembered with its serialized source data and skipped. It
                // gets no UserSync action and is not added to _processedIds.
                if (exceedsLimit)
                {
                    _attributesExceededUsers.Add(normalizedAliasKey, JsonConvert.SerializeObject(user));
                    continue;
                }
            }

            // An alias marked oversized earlier in this instance's lifetime is cleared once it
            // passes the check, but only when the users table is Azure table storage.
            if (_userTable.IsAzureTableStorage() && _attributesExceededUsers.ContainsKey(normalizedAliasKey))
            {
                _attributesExceededUsers.Remove(normalizedAliasKey);
            }


            // The flattened dictionary becomes the content of the queued UserEntity.
            Dictionary<string, object> properties = Zenlatro.Common.Entities.EntityExtension.ToFlattenDictionary(entity);

            var userEntity = new UserEntity(properties);

			// Any exception from GetManager or the placeholder write is swallowed. The user is
			// still queued as UserSync below, and Manager stays unset only if the failure came
			// before it was assigned.
			try
			{
				var manager = user.GetManager();
				if (manager != null)
				{
                    // A manager placeholder update is queued only on a full fetch, when a manager
                    // field is mapped, and when cleanup is not disabled. Incremental runs still
                    // set userEntity.Manager but queue no separate UpdateManagerUserChange entry.
                    var replacePlaceHolder = !(fetchType != (int)UserFetchTypes.FullFetch || string.IsNullOrWhiteSpace(request.StorageConfiguration.Fields.Manager) || request.SyncConfiguration.DisableSynchronization.ContainsKey(SyncEntities.Cleanup));
                    var normalizedManagerAliasKey = Utility.GetNormalizedAliasKey(manager.Id);
                    // Manager holds the normalized manager key, the same value used in the
                    // placeholder entry.
                    userEntity.Manager = Utility.GetNormalizedAliasKey(manager.Id);

                    if (replacePlaceHolder)
                    {                        
                        // The placeholder entry is a Create with ForceReplace set, keyed by the
                        // user's normalized alias and carrying the normalized manager alias in the
                        // Manager field.
                        await _action.Write(
                                QueueOperation.User,
                                QueueOperationType.UpdateManagerUserChange,
                                tenant,
                                 new DataAction<UserEntity>()
                                 {
                                     ActionType = DataActionType.Create,
                                     Content = new UserEntity(
                                                new Dictionary<string, object>
                                                    {
                                                        {    request.StorageConfiguration.KeyFields.Alias, normalizedAliasKey },
                                                        {    request.StorageConfiguration.Fields.Manager, normalizedManagerAliasKey }
                                                    }
                                                    ),
                                     ForceReplace = true,
                                     TenantId = tenant
                                 }
                            );
                    }
                }
			}
			catch (Exception)
			{
                //Ignore - Z Editions doesn't have this capability
            }

            // The action type comes from the source user, so incremental fetches can queue updates
            // or deletes as well as creates.
            await _action.Write(
                            QueueOperation.User,
                            QueueOperationType.UserSync,
                            tenant,
                            new DataAction<UserEntity>()
                            {
                                ActionType = user.ActionType,
                                Content = userEntity
                            }
                        );

            // The raw source id is stored, not the alias. ProcessPersonas normalizes it again.
            _processedIds.Add(user.Id);
        }

        // Completed markers close the ProfileSync, MembershipSync and PersonaSync streams in that
        // order. Picture-only mode writes none.
        if (!request.TenantConfiguration.FetchOptions.ProcessOnlyProfilePictureList)
        {
            await _action.Write(
                                QueueOperation.User,
                                QueueOperationType.ProfileSync,
                                tenant,
                                new DataAction<UserEntity>()
                                {
                                    ActionType = DataActionType.Completed
                                }
                            );

            await _action.Write(
                        QueueOperation.User,
                        QueueOperationType.MembershipSync,
                        tenant,
                        new DataAction<UserEntity>()
                        {
                            ActionType = DataActionType.Completed
                        }
                    );

            await _action.Write(
                    QueueOperation.User,
                    QueueOperationType.PersonaSync,
                    tenant,
                    new DataAction<UserEntity>()
                    {
                        ActionType = DataActionType.Completed
                    }
                );

            // Blocks until the ProfileSync queue drains or cancellation is requested, before the
            // preference marker and the final change flush.
            await MonitorQueueState(tenant, QueueOperationType.ProfileSync);


            // The preference Completed marker matches the conditions of the preference load,
            // without the incremental-only restriction used for the start marker.
            if (_userPreferences != null && request.StorageConfiguration.TableName.Preference.HasValue() && request.SyncConfiguration.EnablePreferenceIndexing)
            {
                await _action.Write(
                                    QueueOperation.User,
                                    QueueOperationType.UserPreferenceSync,
                                    tenant,
                                    new DataAction<UserEntity>()
                                    {
                                        ActionType = DataActionType.Completed
                                    }
                                );
            }

            if (request.TenantConfiguration.FetchOptions.TrackUserPersonaChange)
            {
                // The final reset passes true and handles the lines left after the last full
                // batch. For example, 2,500 lines with a batch of 1000 leave 500 for this call.
                Utility.ResetMemoryStream(ref stream, true);
            }
        }
		       
        return;
    }

    /// <summary>
    /// Delegates preference sync to the preference source. It runs only when a preference bookmark
    /// already exists, so a tenant with no recorded preference sync does nothing here.
    /// </summary>
    private async Task ProcessUserPreferences(SyncRequest request, string tenant)
    {
        // Any of three conditions returns early: no preference source, UserPreference sync
        // disabled, or no preference table name.
        if (_userPreferences == null || request.SyncConfiguration.DisableSynchronization.ContainsKey(SyncEntities.UserPreference) || request.StorageConfiguration.TableName.Preference.HasValue() == false)
        {
            Log.Information($"User data sync disabled : Entity : User Preference");
            return;
        }

        //Get the last synced time
        DateTime? lastSyncTime = _bookmark.GetBookmark(tenant, SyncEntities.UserPreference);

        if (lastSyncTime != null)
        {
            Log.Information($"Syncing user preferences start");
            await _userPreferences.SyncUserPreference(tenant);
            Log.Information($"Syncing user preferences completed");
        }
    }

    /// <summary>
    /// Fetches changed groups, or all groups when no group bookmark exists. Each mapped group is
    /// queued as a GroupSync action and cached in _groupPropertiesCache for the membership stage. A
    /// Completed marker is written afterwards, and the method waits for the queue to drain.
    /// </summary>
    private async Task ProcessGroups(SyncRequest request, string tenant)
    {

        // A disabled group sync leaves the group cache empty, so membership processing falls back
        // to the group table or the source for every group.
        if (request.SyncConfiguration.DisableSynchronization.ContainsKey(SyncEntities.Group))
        {
            Log.Information($"Group sync disabled");
            return;
        }

        Log.Information($"Syncing groups information started");

        //Get the last synced time
        DateTime? lastSyncTime = _bookmark.GetBookmark(tenant, SyncEntities.Group);
        //If last sync time is null then do a full sync
        int fetchType = lastSyncTime == null ? 0 : 1;

        Log.Information($"Getting groups from source");

        //Get updated groups from source
        List<Group> groups = await _syncSources[tenant].GetGroups(request.TenantConfiguration, lastSyncTime);

        // fetchType is 0 without a bookmark and 1 with one, and it selects the mapping metadata.
        MappingMetaData meta = Utility.GetMappingMetadata(request.Mapping, request.GroupAttributes, fetchType);
        MapperManager mapper = new MapperManager(meta);



        IAttributeConstrain constrains = Utility.GetAttributeCollection();
        foreach (var group in groups)
        {
            // Groups go through the same property extraction as users, using the provider name.
            var entity = mapper.GetObject(Utility.GetUserProperties(group, Utility.GetProviderName(request.SyncConfiguration.SourceProvider)));

            //This is for bitmap constraint error
            if (_groupPropertiesCache.ContainsKey(group.Id))
            {
                // A repeated group id overwrites the cache, so the cache holds the latest mapping.
                // The clone keeps the cached dictionary separate from the entity flattened again
                // for the queue.
                _groupPropertiesCache[group.Id] = entity.DeepClone().ToFlattenDictionary();
            }
            else
            {
                _groupPropertiesCache.Add(group.Id, entity.DeepClone().ToFlattenDictionary());
            }
            

            await _action.Write(
                            QueueOperation.Group,
                            QueueOperationType.GroupSync,
                            tenant,
                            new DataAction<GroupEntity>()
                            {
                                ActionType = group.ActionType,
                                Content = new GroupEntity(entity.ToFlattenDictionary())
                            }
                        );

            // Group ids join the same list as user ids, so ProcessPersonas also iterates them.
            _processedIds.Add(group.Id);
            
        }

        // The group Completed marker is written even when no groups were fetched, so
        // MonitorQueueState still runs.
        await _action.Write(
                                QueueOperation.Group,
                                QueueOperationType.GroupSync,
                                tenant,
                                new DataAction<UserEntity>()
                                {
                                    ActionType = DataActionType.Completed
                                }
                            );

        await MonitorQueueState(tenant, QueueOperationType.GroupSync);
    }



    /// <summary>
    /// Re-queues every stored profile picture once every ProfilePictureSyncDayCycle + 1 passes,
    /// using a counter kept in the picture container's bookmark blob. With a cycle of 7, the first
    /// pass writes count 0. Later passes raise it to 7, and the ninth pass queues all pictures and
    /// resets the count to 0. After that, every eighth pass queues them again.
    /// </summary>
    private async Task ProcessProfilePicture(SyncRequest request, string tenant)
    {
        if (_profilePictureStorage == null || request.SyncConfiguration.DisableSynchronization.ContainsKey(SyncEntities.UserPicture))
        {
            Log.Information($"Profile picture sync disabled");
            return;
        }

        var pictureBlobContainer = _profilePictureStorage.ContainsKey(tenant)
                                ? _profilePictureStorage[tenant]
                                : null;
        // Tenants without picture storage return here without any log or bookmark write.
        if (pictureBlobContainer == null)
            return;

        Log.Information($"Profile picture sync started"); 

        // .Result blocks on reading the bookmark text.
        var lastProcessedNo = pictureBlobContainer.ReadText(
                                            tenant,
                                            Zenlatro.Common.Constants.SyncBookmarkAppName
                                        ).Result;
        // When no bookmark text exists, the else branch writes count 0 with a minimum date, and no
        // pictures are queued on that pass.
        if (!string.IsNullOrEmpty(lastProcessedNo))
        {
            // JSON that deserializes to null is treated as count 0.
            Bookmark bookmark = JsonConvert.DeserializeObject<Bookmark>(lastProcessedNo)
                                ??
                                new Bookmark()
                                {
                                    LastProcessedCount = 0,
                                    LastSync = DateTime.MinValue
                                };

            // The threshold is reached when the count equals or exceeds the cycle. Reaching it
            // queues every folder and resets the count.
            if (bookmark.LastProcessedCount >= _syncRequests[tenant].SyncConfiguration.ProfilePictureSyncDayCycle)
            {
                var files = await pictureBlobContainer.ListFolders(tenant, AppSettings.PersonaProfilePicturePreFix);
                if (files != null)
                {
                    var count = 0;
                    foreach (var s in files)
                    {
                        // The thread blocks for 20 seconds before items 0, 60, 120 and so on. For
                        // example, 130 folders cause three pauses, 60 seconds in total.
                        if (count % 60 == 0)
                            Thread.Sleep(20 * 1000);

                        // Each folder name is sent as the user's alias key in a Create action.
                        await _action.Write(
                                QueueOperation.User,
                                QueueOperationType.ProfilePicture,
                                tenant,
                                new DataAction<UserEntity>()
                                {
                                    ActionType = DataActionType.Create,
                                    Content = new UserEntity(
                                                new Dictionary<string, object>
                                                    {
                                                        { request.StorageConfiguration.KeyFields.Alias, s }
                                                    }
                                            )
                                }
                            );

                        count++;
                    }

                    await _action.Write(
                            QueueOperation.User,
                            QueueOperationType.ProfilePicture,
                            tenant,
                            new DataAction<UserEntity>()
                            {
                                ActionType = DataActionType.Completed
                            }
                        );

                    // Waits for the picture queue to drain before the bookmark is reset.
                    await MonitorQueueState(tenant, QueueOperationType.ProfilePicture);
                }

                // The count resets to 0 with the current time even when the folder listing
                // returned null.
                await pictureBlobContainer.Write(
                    tenant,
                    Zenlatro.Common.Constants.SyncBookmarkAppName,
                    JsonConvert.SerializeObject(new Bookmark()
                    {
                        LastProcessedCount = 0,
                        LastSync = DateTime.Now
                    })
                );
            }
            else
            {
                bookmark.LastProcessedCount++;
                // Below the threshold, only the counter is incremented; LastSync is left as it
                // was.
                await pictureBlobContainer.Write(
                    tenant,
                    Zenlatro.Common.Constants.SyncBookmarkAppName,
                    JsonConvert.SerializeObject(bookmark)
                );
            }
        }
        else
        {
            await pictureBlobContainer.Write(
                    tenant,
                    Zenlatro.Common.Constants.SyncBookmarkAppName,
                    JsonConvert.SerializeObject(new Bookmark()
                    {
                        LastProcessedCount = 0,
                        LastSync = DateTime.MinValue
                    })
                );
        }
    }

    /// <summary>
    /// Fetches all user-group associations, plus nested ones when configured. For each association
    /// it assembles id, UPN and directory-alias metadata for its group and queues a Create or
    /// Delete membership action when the constraint accepts it. Groups the constraint reports as
    /// not found are then written as Processed. A Completed marker and a queue drain wait follow.
    /// </summary>
    private async Task ProcessUserGroupMembership(SyncRequest request, string tenant)
    {
        if (request.SyncConfiguration.DisableSynchronization.ContainsKey(SyncEntities.UserGroup))
        {
            Log.Information($"User group membership sync disabled");
            return;
        }

        Log.Information($"Getting user and groups and associations started");

        // Memberships are always fetched in full; no bookmark is used here.
        List<UserGroup> associations = await _syncSources[tenant].GetUserGroups(request.TenantConfiguration);


        // Nested associations are appended only when FetchNestedGroup is explicitly true and
        // nested group attributes are configured.
        if (request.TenantConfiguration.FetchOptions.FetchNestedGroup.HasValue
           && request.TenantConfiguration.FetchOptions.FetchNestedGroup == true && request.GroupAttributes.Nested != null)
        {
            Log.Information($"Nested group association fetch started");
            List<UserGroup> nestedAssociations = await _syncSources[tenant].GetNestedGroups(request.TenantConfiguration);
            associations.AddRange(nestedAssociations);
            Log.Information($"Nested group association fetch completed");
        }


        Log.Information($"Processing user and groups and associations started");
        // One constraint instance spans every association, so it can report, after the loop, the
        // member entities it did not find.
        MembershipActionConstraint cons = new MembershipActionConstraint();

        foreach (var association in associations)
        {
            //Prepare the group as mentioned in mapping file
            var properties = new Dictionary<string, object>();
            // Uses the group cache from ProcessGroups first, taking field names from the group
            // mapping attributes.
            if (_groupPropertiesCache.ContainsKey(association.GroupId))
            {
                var groupProperties = _groupPropertiesCache[association.GroupId];
                AddGroupMetaDataFromMapping(groupProperties, ref properties, request.GroupAttributes);
            }
            else
            {
               // Reads every stored group in the provider's partition and filters by AssociateId
               // in memory. This read repeats for each association whose group is not cached.
               var group = (_groupTable as IPeopleSyncStorageEntityRead<GroupEntity>)
                            .Read("PartitionKey", Utility.GetProviderName(request.SyncConfiguration.SourceProvider))
                            .FirstOrDefault(p => p.AssociateId == association.GroupId);

                // A group in neither the cache nor the table is fetched from the source. The first
                // result of the first batch is taken, and an empty response throws.
                if (group == null)
				{
                    var groupEntity = (await _syncSources[tenant].GetGroupsUsers(request.TenantConfiguration, new List<string>() { association.GroupId })
                        .ToListAsync()).First().First();

                    var entity = Utility.CreateMapper(request.Mapping, ObjectMappingNames.Group)
                                        .GetObject(
                                            Utility.GetUserProperties(
                                                groupEntity,
                                                Utility.GetProviderName(request.SyncConfiguration.SourceProvider)
                                            )
                                        );

					// The source dictionary holds only the EntityId key. Each mapped field finds a
					// value only when its name equals that key; the other fields get null.
					AddGroupMetaDataFromMapping(new Dictionary<string, object>() { {Zenlatro.Common.Constants.EntityId, association.GroupId } }, ref properties, request.GroupAttributes);

					// The fetched group is queued as a GroupSync action now: Create when it has
					// members, IncludeEmpty when it has none.
					await _action.Write(
							QueueOperation.Group,
							QueueOperationType.GroupSync,
							tenant,
							new DataAction<GroupEntity>()
							{
                                ActionType = groupEntity.Members.Any() ? DataActionType.Create : DataActionType.IncludeEmpty,
                                Content = new GroupEntity(entity.ToFlattenDictionary())
							}
						);
				}
				else
                {
					// Stored groups supply the three values under fixed constant keys. A missing
					// key throws KeyNotFoundException.
					AddGroupMetaData(group.ToDictionary(), ref properties);
				}

                    
            }

            // Placeholder replacement needs a mapped Members field and cleanup not disabled. It
            // controls whether the user id is normalized before queuing.
            var replacePlaceHolder = !string.IsNullOrWhiteSpace(request.StorageConfiguration.Fields.Members) && !request.SyncConfiguration.DisableSynchronization.ContainsKey(SyncEntities.Cleanup);

            // IsSatified receives properties by reference along with IsSet. Only accepted
            // associations are queued, as Create when IsSet is true and Delete otherwise. The
            // queued content reads properties[KeyFields.Alias], so that key must be present after
            // the check or the indexer throws.
            if (cons.IsSatified(ref properties, association.IsSet))
            {

                if (replacePlaceHolder)
                {
                    // The alias is normalised only when placeholder replacement is on, so the
                    // queued entry carries the user's key as the user was queued under it.
                    association.UserId = Utility.GetNormalizedAliasKey(association.UserId);
                }

                //Push membership action
                await _action.Write(
                        QueueOperation.UserGroup,
                            QueueOperationType.MembershipSync,
                            tenant,
                            new DataAction<UserGroupEntity>()
                            {
                                ActionType = association.IsSet ? DataActionType.Create : DataActionType.Delete,
                                Content = new UserGroupEntity(new Dictionary<string, object>
                                {
                                        { request.StorageConfiguration.Fields.Alias, association.UserId },
                                        { request.StorageConfiguration.Fields.Members, association.GroupId },
                                        { request.StorageConfiguration.KeyFields.Alias, properties[request.StorageConfiguration.KeyFields.Alias] }, //Partitionkey, but we sent with the write below
                                        { Zenlatro.Common.Constants.SyncJobId, string.Empty},
                                        { Zenlatro.Common.Constants.SyncItemJobId, string.Empty},
                                        { Zenlatro.Common.Constants.SyncVersion, string.Empty}
                                }),
                                TenantId = tenant
                            }
                        );
            }
            
        }

        Log.Information($"Processing user and groups and associations completed");
        Log.Information($"Processing not found membership to members");

        // Reported entities are key/value pairs. Each one that AddGroupMetaData accepts is queued
        // as Processed, with its key as the Members value.
        var notFound = cons.NotFoundMembersEntities();
        foreach (var entity in notFound)
        {
            if (AddGroupMetaData(entity, out var properties))
            {
                await _action.Write(
                        QueueOperation.UserGroup,
                            QueueOperationType.MembershipSync,
                            tenant,
                            new DataAction<UserGroupEntity>()
                            {
                                ActionType = DataActionType.Processed,
                                Content = new UserGroupEntity(new Dictionary<string, object>
                                {
                                        { request.StorageConfiguration.Fields.Members,  entity.Key},                                      
                                }),
                                TenantId = tenant
                            }
                        );
            }
           

        }

        //Write end action
        await _action.Write(
                    QueueOperation.UserGroup,
                        QueueOperationType.MembershipSync,
                        tenant,
                        new DataAction<UserGroupEntity>()
                        {
                            ActionType = DataActionType.Completed
                        }
                    );



        Log.Information($"Getting user and groups and associations completed");
        // The wait covers the MembershipSync queue, which also received the user stage's
        // membership markers.
        await MonitorQueueState(tenant, QueueOperationType.MembershipSync);

        Log.Information($"Getting user and groups and associations finished");
    }

    /// <summary>
    /// For every id collected by the earlier stages, builds a map from persona site id to that
    /// user's persona entity results. It queues that map as a PersonaSync Create keyed by the
    /// normalized alias and the provider name, then writes a Completed marker and waits for the
    /// queue to drain.
    /// </summary>
    private async Task ProcessPersonas(SyncRequest request, string tenant)
    {
        if (request.SyncConfiguration.DisableSynchronization.ContainsKey(SyncEntities.Persona))
        {
            Log.Information($"User data sync disabled : Entity : Personas");
            return;
        }

        // No persona definitions means no Completed marker is written for this pass.
        if (_personas[tenant] == null || _personas[tenant].Count == 0)
            return;

        Log.Information($"Getting user personas started");


        foreach (var user in _processedIds)
        {
            // Ids that do not normalize to an alias, including group ids that fail normalization,
            // are skipped.
            string aliasKey = Utility.GetNormalizedAliasKey(user);

            if (string.IsNullOrEmpty(aliasKey))
                continue;

            // The map is rebuilt for each user, with initial capacity 1000.
            Dictionary<string, string> userPersonas = new Dictionary<string, string>(1000);

            //There needs to be an additional attribute per persona to store the site id, so we need to get this per persona
            foreach (PersonaInfo persona in _personas[tenant])
            {
                try
                {
                    // The persona entity lookup is given the raw id, while the queued record uses
                    // the normalized alias.
                    List<Dictionary<string, object>> personaProps =
                            await _personaClient.GetPersonaEntity(
                                                    tenant,
                                                    persona,
                                                    user
                                                );

                    // Two personas with the same SiteId make the second Add throw inside the try,
                    // so that persona is logged and left out.
                    userPersonas.Add(persona.SiteId, JsonConvert.SerializeObject(personaProps));
                }
                catch (Exception ex)
                {
                    // A failing persona is logged and skipped. The user's record is still queued
                    // with the personas that succeeded, or with an empty map.
                    Serilog.Log.Error($"{Environment.NewLine} Exception occured while processing people for user {user} in persona {persona.Name}");
                    Serilog.Log.Error($"Stacktrace {Environment.NewLine} {ex.StackTrace}");
                    Serilog.Log.Error($"Error message {Environment.NewLine} {ex.Message}");
                }
            }

            // RowKey and PartitionKey are set explicitly from the alias and the provider name.
            await _action.Write(
                            QueueOperation.User,
                            QueueOperationType.PersonaSync,
                            tenant,
                            new DataAction<UserEntity>()
                            {
                                ActionType = DataActionType.Create,
                                Content = new UserEntity(new Dictionary<string, object>
                                {
                                            { "RowKey", aliasKey },
                                            { "PartitionKey", Utility.GetProviderName(request.SyncConfiguration.SourceProvider) },
                                            { Zenlatro.Common.Constants.Functions._Personas, userPersonas }
                                }),
                                TenantId = tenant
                            }
                        );
        }

        await _action.Write(
                            QueueOperation.User,
                            QueueOperationType.PersonaSync,
                            tenant,
                            new DataAction<UserEntity>()
                            {
                                ActionType = DataActionType.Completed
                            }
                        );

        await MonitorQueueState(tenant, QueueOperationType.PersonaSync);
    }

    /// <summary>
    /// Gathers aliases from two SQL functions, each filtered to rows whose RowKey is not in
    /// UserAccount, and merges them into one set. Each alias is then written to the tenant's change
    /// queue as a UserPersonaChange Create. The set removes duplicates between the two queries.
    /// </summary>
    private async Task StorePersonaChange(SyncRequest request)

    {
        var userChanges = new HashSet<string>();
        SqlAccessor sqlAccessor = new SqlAccessor(
                                                    request.StorageConfiguration.SQLConfiguration.ConnectionString,
                                                    request.StorageConfiguration.SQLConfiguration.CommandTimeout
                                                );

        // The first predicate is built from default(WhereCondition), and its raw text starts with
        // AND.
        WhereCondition predicate = default(WhereCondition).AppendRaw("AND RowKey not in (select alias from UserAccount)");
       
        // The select targets the schema-qualified function named by
        // UserPersonaAliasWithoutUserAccount and returns all columns.
        var aliasRequest = new SqlQueryRequestBuilder()
                                .Select($"{request.StorageConfiguration.SQLConfiguration.SchemaName}.{request.StorageConfiguration.SQLConfiguration.FetchFunctionName.UserPersonaAliasWithoutUserAccount}", "*")
                                .WhereRaw(new { Where = predicate }).Build();
        // using var keeps this reader open until the method returns, so both readers are open
        // while the second query runs.
        using var aliasReader = await sqlAccessor.ExecuteReader(aliasRequest);

        while (await aliasReader.ReadAsync())
        {
            // The first column must be a string, or the cast throws InvalidCastException.
            userChanges.Add((string)aliasReader[0]);
        }


        WhereCondition personaPredicate = new WhereCondition()
                                .AppendRaw("RowKey not in (select alias from UserAccount)");

        var personaRequest = new SqlQueryRequestBuilder()
                                .Select($"{request.StorageConfiguration.SQLConfiguration.SchemaName}.{request.StorageConfiguration.SQLConfiguration.FetchFunctionName.AksPeoplePersonaWithoutUserAccount}", "*")
                                .WhereRaw(new { Where = personaPredicate }).Build();
        using var personaReader = await sqlAccessor.ExecuteReader(personaRequest);

        while (await personaReader.ReadAsync())
        {
            // The second query's first column must be a Guid. Guid.ToString gives the lowercase
            // hyphenated form, and that text is what joins the set.
            userChanges.Add(((Guid)personaReader[0]).ToString());
        }


        foreach (string alias in userChanges)
        {
            // Requires a change queue for request.TenantId, which exists only for tenants with
            // TrackUserPersonaChange set.
            await _userChangeQueues[request.TenantId].Write(
                                                    QueueOperation.User,
                                                    QueueOperationType.UserPersonaChange,
                                                    request.TenantId,
                                                    new DataAction<UserEntity>()
                                                    {
                                                        ActionType = DataActionType.Create,
                                                        Content = new UserEntity(new Dictionary<string, object>
                                                                {
                                                                            { Zenlatro.Common.Constants.EntityAlias, alias },                                               
                                                        })
                                                    }
                                                );
        }
    }
    /// <summary>
    /// Switches the shared queue to the given operation type, then polls every 20 seconds until
    /// IsEmpty reports true or the bookmark reports cancellation. A heartbeat is written after each
    /// poll and once more on exit. There is no limit on the number of polls.
    /// </summary>
    private async Task MonitorQueueState(string tenant, QueueOperationType dataType)
    {
        _action.SetQueueType(dataType);
        // Cancellation is checked before the first poll, so a pending cancellation returns at once
        // with only the final heartbeat.
        var isCancelled = await _bookmark.IsCancellationRequested();
        //wait until the items are dequeued
        while (!isCancelled && !await _action.IsEmpty(_queueRunTimeInMins))
        {
            Log.Information($"Waiting to give the chance other process to process those queue messages");
            // Thread.Sleep blocks the thread for the whole 20 seconds.
            Thread.Sleep(TimeSpan.FromSeconds(20));
            Utility.WriteHeartBeat();
            isCancelled = await _bookmark.IsCancellationRequested();
        }

        Utility.WriteHeartBeat();
    }

    /// <summary>
    /// Copies the id, UPN and directory-alias values under the same constant keys. A missing source
    /// key throws KeyNotFoundException, and a key already in properties makes Add throw
    /// ArgumentException.
    /// </summary>
    private bool AddGroupMetaData(Dictionary<string, object> source, ref Dictionary<string, object> properties)
    {
        properties.Add(Zenlatro.Common.Constants.EntityId, source[Zenlatro.Common.Constants.EntityId]);
        properties.Add(Zenlatro.Common.Constants.EntityUpn, source[Zenlatro.Common.Constants.EntityUpn]);
        properties.Add(Zenlatro.Common.Constants.EntityDirectoryAlias, source[Zenlatro.Common.Constants.EntityDirectoryAlias]);

        return true;
    }

	/// <summary>
	/// Looks up the mapping's associate id, display name and name fields in the source and stores
	/// them under the fixed id, UPN and directory-alias keys, with null for any field not found.
	/// Callers pass a fresh dictionary each time, because Add would throw on a key already present.
	/// </summary>
	private void AddGroupMetaDataFromMapping(Dictionary<string, object> source, ref Dictionary<string, object> properties, GroupAttributes groupAttributes)
	{
		properties.Add(
                        Zenlatro.Common.Constants.EntityId,
                        source.TryGetValue(groupAttributes.Source.AssociateIdField, out object value) ? value : null
                    );

		properties.Add(
						Zenlatro.Common.Constants.EntityUpn,
                        source.TryGetValue(groupAttributes.Source.DisplayNameField, out value) ? value : null
                   );

		properties.Add(
						Zenlatro.Common.Constants.EntityDirectoryAlias,
                        source.TryGetValue(groupAttributes.Source.NameField, out value) ? value : null
                   );
	}
}
