/*
 * Builds blob path prefixes and pulls persona names and site ids out of blob paths, and decides
 * whether a persona changed, needs reprocessing or may be deleted. The constructor creates a
 * PersonaStorageClient in the public Storage field. The other members only read their arguments,
 * logging, and no call order is required.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.AzureStorage;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.Cosmos;
using Zenlatro.PeopleSync.Core.Interfaces;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Parallel = System.Threading.Tasks.Parallel;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public class PersonaManager
    {
        private const string BlobPrefix = @"persona/";
        private const string DeletedBlobPrefix = @"personadeleted/";
        /// <summary>
        /// Gives "persona/{tenantId}/" by default, or "personadeleted/{tenantId}/" when deleted is
        /// true.
        /// </summary>
        public string GetBlobPrefix(string tenantId,bool deleted=false)
        {
            if (!deleted)
            {
                return BlobPrefix + tenantId+"/";
            }
            return DeletedBlobPrefix+ tenantId + "/";
        }
        public IPeopleSyncPersona Storage;
        private readonly ILogger _log;

        private string RemoveTenantIdFromPersona(string persona, string tenantId)
        {
            // Turns "persona/t1/site/x" into "persona/site/x" when tenantId is "t1". A null or
            // empty tenantId leaves the path unchanged.
            return string.IsNullOrEmpty(tenantId) ? persona : persona.Replace("/" + tenantId + "/", "/");
        }
        public string GetPersonaName(string filename)
        {
            // Backslashes become forward slashes first, so "a\b/c" gives "c". A trailing slash
            // gives an empty name.
            var siteResult = filename.Replace("\\", "/").Split('/');
            return siteResult.Last();
        }
        public string GetSiteId(string filename, string tenantId)
        {
            // The second segment after tenant removal is the site, so "persona/t1/s9/x" with
            // tenant "t1" gives "s9". A path with no '/' throws.
            var siteResult = RemoveTenantIdFromPersona(filename, tenantId).Split('/');
            return siteResult[1];
        }

        public PersonaManager(Portal.Common.Entities.PeopleSync.EnvironmentConfiguration config, ILogger log)
        {
            _log = log;
            Storage = new PersonaStorageClient(config, log);
        }

        internal bool IsPersonaUpdated(PersonaSettings active, PersonaSettings deleted)
        {
            return active.PersonaContent != deleted.PersonaContent;

        }

        internal bool IsPersonaNeedsReprocessing(SyncBookmarks bookmark, PersonaSettings persona)
        {
            // True if the persona is removed, or its data was generated after either its last
            // modification or the bookmark's user-data change.
            return persona.IsPersonaRemoved || persona.PersonaDataGenerated > persona.PersonaLastModified || persona.PersonaDataGenerated > bookmark.UserDataChangedOn.DateTime;
        }

        internal bool CanDeletePersona(Dictionary<string, object> row, PeopleDataKeyFields fields, int deleteDelayMins)
        {
            // Rows without a soft-delete field can always be deleted.
            if (row.ContainsKey(fields.SoftDeleteOn))
            {
                try
                {
                    var deleteOn = DateTime.Parse(row[fields.SoftDeleteOn].ToString());
                    // With a delay of 10, at 12:00 a delete time of 12:30 is after 12:10, so
                    // deletion waits. A time of 12:05 allows it.
                    if (deleteOn > DateTime.Now.AddMinutes(deleteDelayMins))
                    {
                        _log.LogInformation(
                            $"Delay Deletion of Persona for {row[fields.RowKey]} - {row[fields.SiteId]} - {row[fields.UserId]} - {row[fields.SoftDeleteOn]} - {row[fields.PersonaName]}.");
                        return false;
                    }
                }
                catch
                {
                    // An unparsable date is only logged, and the row is then deleted.
                    _log.LogWarning($"Invalid DateTime format for - {row[fields.UserId]}");

                }
            }

            return true;
        }
    }
}
