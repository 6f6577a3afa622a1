/*
 * Builds one TenantSchema row for each property name of an entity, for use as table schema
 * entries. When a persona has no properties, it first writes a placeholder persona row to storage
 * and reads that row's fields back, so the schema still lists the persona columns. For users with
 * vector properties configured, it adds the peoplevector and peopletext names. Names in the ignore
 * list are skipped, and each remaining row carries the tenant id, the search index suffix and the
 * entity name as its Type.
 */
using Zenlatro.Portal.Common.Entities.PeopleSync;
using System;
using System.Collections.Generic;
using Zenlatro.Portal.Common.Utilities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;
using System.Linq;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.Search;
using Newtonsoft.Json.Linq;
using Zenlatro.Ai.Embedding;
using Azure;
using Zenlatro.Common.Utilities;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public partial class PeopleSyncManager : IPeopleSyncManager
    {
        /// <summary>
        /// The dynamic properties value is used as a dictionary keyed by property name; only the
        /// keys reach the output.
        /// </summary>
        async Task<List<TenantSchema>> GenerateTableSchemaProperties(dynamic properties, string keyEntity)
        {
            _log.LogInformation($"GenerateTableSchemaProperties : properties count = {properties.Count}; keyEntity = {keyEntity}");

            List<TenantSchema> fields = new List<TenantSchema>();

            // Only persona gets a placeholder; an empty users or other entity falls through and
            // returns an empty list.
            if (properties.Count == 0 && keyEntity == "persona")
            {
                _log.LogInformation("No Persona data found. Generating dummy properties for [" + keyEntity + "]...");

                Dictionary<string, object> blankPersonaFields = new Dictionary<string, object>();
                blankPersonaFields.Add(_environmentConfig.StorageConfiguration.Fields.PartitionKey, "0");
                blankPersonaFields.Add(_environmentConfig.StorageConfiguration.Fields.RowKey, "0");
                blankPersonaFields.Add(_environmentConfig.StorageConfiguration.Fields.UserId, "0");
                blankPersonaFields.Add(_environmentConfig.StorageConfiguration.Fields.SiteId, Guid.Empty.ToString());
                blankPersonaFields.Add(_environmentConfig.StorageConfiguration.Fields.PersonaName, "0");
                blankPersonaFields.Add(_environmentConfig.StorageConfiguration.Fields.AkKey, "00");
                blankPersonaFields.Add(_environmentConfig.StorageConfiguration.Fields.SearchIndexSuffix, _tenantConfig.SearchIndexSuffix);
                blankPersonaFields.Add(_environmentConfig.StorageConfiguration.Fields.IsDeleted, "false");

                // Dictionary.Add throws if a user property resolves to a field name already added
                // above.
                foreach (string key in _fetchPropertyList.PersonaUserProperties)
                {
                    blankPersonaFields.Add(_environmentConfig.StorageConfiguration.Fields.Get(key), string.Empty);
                }

                // Field mapping runs first, then lowercase conversion runs on the mapped
                // dictionary.
                blankPersonaFields = Utility.FieldMapping(blankPersonaFields, _tenantConfig.FieldMappings.PersonaSyncFields, _tenantConfig.FieldMappings.SyncFieldPrefix, _tenantConfig.FieldMappings.SyncFieldPrefixExcludes, _environmentConfig.StorageConfiguration.Fields).ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value);
                blankPersonaFields = Utility.ConvertToLowerCase(_fetchPropertyList.ConvertValueToLowerCaseList, blankPersonaFields);

                await _storage.UserPersona.MergeData(blankPersonaFields);
                // Reading the stored row back under key "0" replaces properties with the field
                // names as stored.
                properties = await _storage.UserPersona.GetFields("0");
            }

            if (keyEntity == "users")
            {
                if (_vectorPropertyList.PeopleProperties.Count > 0)
                {
                    // embedding-vector
                    if (!properties.ContainsKey("peoplevector")) {
                        // Only the key matters later; the value here is the Type of string.
                        properties.Add("peoplevector", "string".GetType());
                    }

                    if (!properties.ContainsKey("peopletext")) {
                        properties.Add("peopletext", "string".GetType());
                    }
                }
            }

            foreach (var property in properties)
            {
                // The match ignores case, so "PartitionKey" is skipped when the list holds
                // "partitionkey".
                if (_ignoreForTableSchema.Contains((string)property.Key, StringComparer.InvariantCultureIgnoreCase) == false)
                {
                    TenantSchema field = new TenantSchema
                    {
                        TenantId = _tenantConfig.TenantId,
                        Property = property.Key,
                        SearchIndexSuffix = _tenantConfig.SearchIndexSuffix
                    };

                    field.Type = keyEntity;

                    field.AssignPartitionKey();
                    field.AssignRowKey();

                    fields.Add(field);
                }
            }

            _log.LogInformation("GenerateTableSchemaProperties : Process completed");

            return fields;
        }
    }
}
