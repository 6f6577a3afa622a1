/*
 * Reads and writes per-tenant bookmark entries through an IPeopleSyncStorage that the constructor
 * builds over the configured bookmark table. Each entry is keyed by the queue request's tenant id
 * as partition key and by "<ApplicationId>:<type>" as row key, and carries the type and a link
 * string. Persona settings are the same entries: their type is "persona:<name>" and the link holds
 * the PersonaFileDetails object as JSON. SetPersonaUserUpdate and SaveQueueBookmark are built on
 * the persona and plain bookmark calls, so all writes share one key layout.
 */
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.Cosmos;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    /// ---------------------------------------------------
    /// <summary>
    /// Bookmark management to manage the bookmarks
    /// </summary>
    /// ----------------------------------------------------
    public class BookmarkAdmin : IBookmarkAdmin
    {
        #region " Public Methods "

        /// <summary>
        /// Storage wrapper built once in the constructor; every bookmark read, write and delete
        /// goes through it.
        /// </summary>
        private readonly IPeopleSyncStorage _bookmark;
        private readonly ILogger _log;
		private readonly PeopleSyncConfigManager _peopleSyncConfigManager;
		/// <summary>
		/// Queue request whose TenantId supplies the partition key and whose ObjectId selects rows
		/// in SetPersonaUserUpdate.
		/// </summary>
		private readonly QueueData _request;
		/// <summary>
		/// Never null after construction, but its ApplicationId can be null when the fallback empty
		/// config is used.
		/// </summary>
		private readonly TenantConfig _tenantConfig;

        /// ---------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="BookmarkAdmin" /> class.
        /// </summary>
        /// <param name="request">Queue data</param>
        /// <param name="peopleSyncConfigManager">People Sync configuration</param>
        /// <param name="log">Logger</param>
        /// ----------------------------------------------------
		public BookmarkAdmin(QueueData request, PeopleSyncConfigManager peopleSyncConfigManager, ILogger log)
		{
			this._request = request;
			this._peopleSyncConfigManager = peopleSyncConfigManager;
			this._log = log;
			// A missing tenant config becomes an empty TenantConfig, so later key building still
			// runs; with a null ApplicationId the row key for type "x" is just ":x", because C#
			// string concatenation treats null as empty.
			this._tenantConfig = peopleSyncConfigManager.GetTenantConfig(this._request.TenantId, false) ?? new TenantConfig();
			// The storage is pointed at the bookmark table name and table identity from the
			// environment storage configuration, with the tenant's fetch properties.
			this._bookmark = new Storage(peopleSyncConfigManager.Config.EnvironmentConfiguration, this._tenantConfig, new FetchPropertyList(this._tenantConfig.FetchProperties), peopleSyncConfigManager.Config.EnvironmentConfiguration.StorageConfiguration.TableName.Bookmark, peopleSyncConfigManager.Config.EnvironmentConfiguration.StorageConfiguration.TableIdentity.Bookmark, this._log);
		}

		/// ---------------------------------------------------
		/// <summary>
		/// Gets the bookmark.
		/// </summary>
		/// <param name="type">The type of the bookmark.</param>
		/// <returns>bookmark</returns>
		/// ----------------------------------------------------
		public async Task<string> GetBookmark(string type)
		{
			// The match covers partition key, row key and BookmarkType; for ApplicationId "app1"
			// and type "queueprocess" the row key is "app1:queueprocess".
			var matchDict = new Dictionary<string, object>
			{
				{this._peopleSyncConfigManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.PartitionKey, this._request.TenantId},
				{this._peopleSyncConfigManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.RowKey, this._tenantConfig.ApplicationId + $":{type}"},
				{"BookmarkType", type}
			};

			// Returns the storage layer's value unchanged; callers such as GetPersonaSettings
			// treat null or empty as no bookmark.
			return await this._bookmark.GetBookmark(matchDict);
		}

		/// ---------------------------------------------------
		/// <summary>
		/// Sets the bookmark.
		/// </summary>
		/// <param name="type">The type of the bookmark.</param>
		/// <param name="link">The link.</param>
		/// <returns>success/fail</returns>
		/// ----------------------------------------------------
		public async Task SetBookmark(string type, string link)
		{
			// Uses the same partition and row key as GetBookmark, so a value stored here is found
			// again by the same type; ObjectId is filled with ApplicationId, or an empty string
			// when it is null.
			var entity = new Dictionary<string, object>
			{
				{this._peopleSyncConfigManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.PartitionKey, this._request.TenantId},
				{this._peopleSyncConfigManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.RowKey, this._tenantConfig.ApplicationId + $":{type}"},
				{
					this._peopleSyncConfigManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.ObjectId,
					this._tenantConfig.ApplicationId ?? ""
				},
				{"BookmarkType", type},
				{"BookmarkLink", link}
			};

			await this._bookmark.SetBookmark(entity);
			// Logged only after the storage call completes without throwing.
			this._log.LogInformation(type + " - Bookmark saved, with value of " + link);
		}

        /// ---------------------------------------------------
        /// <summary>
        /// Gets the bookmark.
        /// </summary>
        /// <returns>bookmark</returns>
        /// ----------------------------------------------------
        public async Task<PersonaFileDetails> GetPersonaSettings(string persona)
        {
            // For example "hr/sales" becomes "hr:sales", read under the type "persona:hr:sales".
            persona = persona.Replace("/", ":"); //"/" not a valid character

            string jsonPersonaSettings = await GetBookmark($"persona:{ persona }");
            // With no stored value, a default object is returned whose three timestamps are
            // DateTime.MinValue, so any real timestamp compares as later.
            if (!string.IsNullOrEmpty(jsonPersonaSettings))
                return JsonConvert.DeserializeObject<PersonaFileDetails>(jsonPersonaSettings);
            else
                return new PersonaFileDetails() { PersonaName = persona, PersonaLastModified = DateTime.MinValue, PersonaDataGenerated = DateTime.MinValue, UserDataModified = DateTime.MinValue };
        }

        /// ---------------------------------------------------
        /// <summary>
        /// Sets the bookmark.
        /// </summary>
        /// <returns>success/fail</returns>
        /// ----------------------------------------------------
        public async Task SetPersonaSettings(Portal.Common.Entities.PeopleSync.PersonaFileDetails personaFileDetails)
        {
            // Stored as JSON in BookmarkLink so GetPersonaSettings can deserialize the same shape
            // back.
            var personaSetting = JsonConvert.SerializeObject(personaFileDetails);
            // The type is built from PersonaName as it stands, with no slash replacement.
            await this.SetBookmark($"persona:{personaFileDetails.PersonaName}", personaSetting);
        }

        /// ---------------------------------------------------
        /// <summary>
        /// Sets the persona updated user.
        /// </summary>
        /// ----------------------------------------------------
        public async Task SetPersonaUserUpdate()
        {
			// Rows are selected by the request's ObjectId and the tenant's ApplicationId; only
			// rows whose type starts with "persona:" are changed below.
			var matchingRecords = await _bookmark.GetMatchedObjects(this._request.ObjectId, _tenantConfig.ApplicationId);
			foreach (var row in matchingRecords)
			{
				var bookmarkType = row["BookmarkType"].ToString();
				if (bookmarkType.StartsWith("persona:"))
				{
					var personaFileDetails = JsonConvert.DeserializeObject<Portal.Common.Entities.PeopleSync.PersonaFileDetails>(row["BookmarkLink"].ToString());
					// Only UserDataModified changes; the other persona fields are written back as
					// read.
					personaFileDetails.UserDataModified = DateTime.UtcNow;
					await this.SetPersonaSettings(personaFileDetails);
				}
			}
        }

        /// ---------------------------------------------------
        /// <summary>
        /// Deletes the persona.
        /// </summary>
        /// <returns>success/fail</returns>
        /// ----------------------------------------------------
        public void DeletePersonaSettings(string persona)
        {
            // Same slash-to-colon mapping as GetPersonaSettings, so both address the same entry
            // for a given persona name.
            persona = persona.Replace("/", ":"); //"/" not a valid character
            this._bookmark.DeleteBookmark($"persona:{ persona }");
        }

        /// ---------------------------------------------------
        /// <summary>
        /// Deletes the bookmarks.
        /// </summary>
        /// <returns>success/fail</returns>
        /// ----------------------------------------------------
		public void DeleteBookmarks()
		{
			// Blocks the calling thread until the storage call finishes, since the method itself
			// is synchronous.
			this._bookmark.DeleteMatchingEntities(this._peopleSyncConfigManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.PartitionKey, this._request.TenantId, "bookmark").GetAwaiter().GetResult();
		}

		/// <summary>
		/// Records a fixed marker: type "queueprocess" with link "Completed", under row key
		/// "&lt;ApplicationId&gt;:queueprocess".
		/// </summary>
		public async Task SaveQueueBookmark()
		{
			await SetBookmark("queueprocess", "Completed");
		}

		#endregion " Public Methods "
	}
}
