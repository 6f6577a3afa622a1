/*
 * Writes, flags and removes vectorized document records in the AI assets container, and updates
 * embedding status rows in an optional status container. MergeBlobDocumentVector merges blob
 * chunks and MergeTextVector merges text entries, and both write SoftDeleted and IsDeleted as
 * false. Removal runs in stages. A soft-delete method sets SoftDeleted; the matching delete method
 * picks only soft-deleted records, sets IsDeleted and adds a ttl; DeleteDocuments then asks
 * storage to delete by IsDeleted = "true". A record therefore needs the stages in that order.
 * Every quoted value placed in SQL text goes through EscapeQueryValue, and status storage handles
 * are shared across instances through a static cache.
 */
using Zenlatro.Ai.Common.Interfaces;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Enums.Ai;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.Cosmos;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    /// <summary>
    /// The flag field names (SoftDeleted, SoftDeleteOn, IsDeleted, RowKey, Id, PartitionKey) are
    /// read from _documentVectorManager.Config on every use, so renaming them in configuration
    /// changes both what is written and what the queries filter on.
    /// </summary>
    public class DocumentVectorAdmin : IDocumentVectorAdmin
    {
        /// <summary>
        /// Bound to the AI container named in configuration and to the key prefix given to the
        /// constructor; every vector read, merge and delete in this class goes through it.
        /// </summary>
        private readonly IAssetsStorage _documentStorage;
        private readonly ILogger _log;
        private readonly DocumentVectorManager _documentVectorManager;
        /// <summary>
        /// Null when the constructor got no status container name; UpdateDocumentProcessStatus
        /// checks for null and returns early rather than failing.
        /// </summary>
        private IAssetsStorage _documentStatusStorage;
        /// <summary>
        /// Static, so it is shared by every instance in the process and lives for the process
        /// lifetime; keyed by connection string plus container name, so each pair gets one
        /// AssetsStorage.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IAssetsStorage> DocumentStatusStorageConnections = new();

        /// <summary>
        /// keyPrefix defaults to "D-" and goes only to the vector storage; the status storage is
        /// built without a prefix.
        /// </summary>
        public DocumentVectorAdmin(DocumentVectorManager documentVectorManager, ILogger log, string keyPrefix = "D-", string documentStatusContainerName = null)
        {
            _documentVectorManager = documentVectorManager;
            _log = log;
            _documentStorage = new AssetsStorage(documentVectorManager.Config.EnvironmentConfiguration, documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.AiContainerName, keyPrefix, _log);
            
            
            // A null or empty container name leaves status updates switched off for this instance.
            if (!string.IsNullOrEmpty(documentStatusContainerName))
            {
                // A null connection string becomes empty so the key can still be built; for
                // example connection "conn" and container "status" give the key "conn:status".
                var cacheKey = (documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.AiAssetsStorageConnectionString ?? string.Empty)
                               + ":" + documentStatusContainerName;
                // GetOrAdd returns the cached handle when one exists. The factory captures this
                // instance's _log, so a shared handle keeps logging through the logger of
                // whichever instance created it. Under a race the factory may run more than once,
                // but only one result is stored and returned to all callers.
                _documentStatusStorage = DocumentStatusStorageConnections.GetOrAdd(cacheKey, _ =>
                {
                    return new AssetsStorage(
                        documentVectorManager.Config.EnvironmentConfiguration,
                        documentStatusContainerName, _log);
                });
            }
            else
            {
                _documentStatusStorage = null;
            }


        }

        /// <summary>
        /// Backslashes are doubled before single quotes are escaped; the reverse order would double
        /// the backslash just added before each quote. For example O'Br\en becomes O\'Br\\en. A
        /// null input returns null because the ?. skips the whole chain, and a null then
        /// interpolates as empty text.
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Builds one row per chunk, all sharing metadata taken from metaData, and sends them in
        /// one batch merge. metaData must not be null, because TryGetValue is called on it
        /// directly. The method also removes keys from the caller's dictionary, so callers should
        /// not expect it unchanged afterwards.
        /// </summary>
        public async Task MergeBlobDocumentVector(string name, List<DocumentChunk> documentChunks, Dictionary<string, string> metaData)
        {
            _log.LogInformation($"MergeBlobDocumentVector : Merge Blob Document Vector data of document '{name}' is in progress.");

            List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
            Dictionary<string, object> values = new Dictionary<string, object>();

            // The group, folder_parts and personas values must be JSON arrays of strings; invalid
            // JSON makes System.Text.Json throw and no rows are written. A literal JSON null
            // deserializes to null and is replaced by an empty list.
            if (metaData.TryGetValue("sp_groupids", out var sp_groupids) && sp_groupids != null) {
                values["sp_groupids"] = System.Text.Json.JsonSerializer.Deserialize<List<string>>(sp_groupids) ?? new List<string>();
            }
            if (metaData.TryGetValue("ad_groupids", out var ad_groupids) && ad_groupids != null) {
                values["ad_groupids"] = System.Text.Json.JsonSerializer.Deserialize<List<string>>(ad_groupids) ?? new List<string>();
            }
            if (metaData.TryGetValue("folder_parts", out var folderParts) && folderParts != null) {
                values["folder_parts"] = System.Text.Json.JsonSerializer.Deserialize<List<string>>(folderParts) ?? new List<string>();
            }
            // title, folderid, itemakid, itemid, itemlanguageid and meta_content are copied as
            // plain strings without parsing.
            if (metaData.TryGetValue("title", out var title) && title != null) {
                values["title"] = title;
            }
            if (metaData.TryGetValue("folderid", out var folderid) && folderid != null) {
                values["folderid"] = folderid;
            }
            if (metaData.TryGetValue("personas", out var personas) && personas != null) {
                values["personas"] = System.Text.Json.JsonSerializer.Deserialize<List<string>>(personas) ?? new List<string>();
            }
            if (metaData.TryGetValue("itemakid", out var itemakidval) && itemakidval != null) {
                values["itemakid"] = itemakidval;
            }
            if (metaData.TryGetValue("itemid", out var itemidval) && itemidval != null) {
                values["itemid"] = itemidval;
            }
            if (metaData.TryGetValue("itemlanguageid", out var itemlanguageidval) && itemlanguageidval != null) {
                values["itemlanguageid"] = itemlanguageidval;
            }
            // meta_content is not in the removal list below, so it is written both as its own
            // field and inside customproperties.
            if (metaData.TryGetValue("meta_content", out var meta_content) && meta_content != null) {
                values["meta_content"] = meta_content;
            }

            // Removing the promoted keys keeps them out of the customproperties JSON, which is
            // serialized from whatever remains in metaData.
            metaData?.Remove("title");
            metaData?.Remove("sp_groupids");
            metaData?.Remove("ad_groupids");
            metaData?.Remove("folder_parts");
            metaData?.Remove("folderid");
            metaData?.Remove("personas");
            metaData?.Remove("itemakid");
            metaData?.Remove("itemid");
            metaData?.Remove("itemlanguageid");

            // An empty chunk list leaves data empty, and the count check below then skips the
            // storage call.
            foreach (DocumentChunk documentChunk in documentChunks)
            {
                // RowKey joins the document name and chunk id; for example name "t1/docs/a.pdf"
                // with ChunkId 3 gives "t1/docs/a.pdf/3". PartitionKey and tenantid both take the
                // chunk's TenantId. Absent metadata falls back to empty strings or lists so each
                // row has the same fields. Writing SoftDeleted and IsDeleted as false means a
                // re-merged chunk carries cleared flags.
                Dictionary<string, object> keyValues = new Dictionary<string, object>
                {
                    { "pagenumber", documentChunk.ChunkId },
                    { "PartitionKey", documentChunk.TenantId },
                    { "RowKey", $"{name}/{documentChunk.ChunkId}" },
                    { "tenantid", documentChunk.TenantId },
                    { "siteid", documentChunk.SiteId ?? string.Empty },
                    { "parentid", documentChunk.ParentId },
                    { "entityid", documentChunk.EntityId ?? string.Empty },
                    { "filename", documentChunk.Title },
                    { "content_title", values.TryGetValue("title", out var v) ? v ?? string.Empty : string.Empty },
                    { "folder_parts", values.TryGetValue("folder_parts", out var l) ? l ?? new List<string>() : new List<string>() },
                    { "content_text", documentChunk.Content },
                    { "content_embedding", documentChunk.ContentVector ?? Array.Empty<float>() },
                    { "customproperties", System.Text.Json.JsonSerializer.Serialize(metaData) },
                    { "sp_groupids", values.TryGetValue("sp_groupids", out var spg) ? spg ?? new List<string>() : new List<string>() },
                    { "ad_groupids", values.TryGetValue("ad_groupids", out var adg) ? adg ?? new List<string>() : new List<string>() },
                    { "folderid", values.TryGetValue("folderid", out var f) ? f ?? string.Empty : string.Empty },
                    { "personas", values.TryGetValue("personas", out var p) ? p ?? new List<string>() : new List<string>() },
                    { "itemakid", values.TryGetValue("itemakid", out var iak) ? iak ?? string.Empty : string.Empty },
                    { "itemid", values.TryGetValue("itemid", out var iit) ? iit ?? string.Empty : string.Empty },
                    { "itemlanguageid", values.TryGetValue("itemlanguageid", out var ilan) ? ilan ?? string.Empty : string.Empty },
                    { "meta_content", values.TryGetValue("meta_content", out var mc) ? mc ?? string.Empty : string.Empty },
                    { _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted, false },
                    { _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now },
                    { _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.IsDeleted, false },
                };

                data.Add(keyValues);
            }

            // Only non-empty batches are sent to storage.
            if (data.Count > 0)
                await _documentStorage.MergeDocumentBatchDataAsync(data);

            _log.LogInformation($"MergeBlobDocumentVector : Merge Blob Document Vector data of document '{name}' is completed.");
        }

        /// <summary>
        /// Flags every record whose parentid equals name as soft-deleted, whatever its current flag
        /// state, and merges them back in one batch.
        /// </summary>
        public async Task MarkBlobDocumentAsSoftDeleted(string name)
        {
            _log.LogInformation($"MarkBlobDocumentAsSoftDeleted : Mark Blob Document as Soft Deleted of blob : {name}");

            PeopleDataKeyFields fields = _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields;
            List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
            // This overload matches on a field name and value rather than taking SQL text, so name
            // is passed through without EscapeQueryValue.
            var docs = await _documentStorage.GetMatchedDocuments("parentid", name);
            _log.LogInformation($"MarkBlobDocumentAsSoftDeleted : Response count is {docs.Count} and Mark Blob Document as Soft Deleted of blob : {name}");

            foreach (Dictionary<string, object> doc in docs)
            {
                // The indexer throws KeyNotFoundException if a returned record has no RowKey
                // field, which stops the method before anything is merged.
                _log.LogInformation($"SoftDelete Blob Document {doc[fields.RowKey]}.");
                // Dictionary.Add throws on an existing key, so each flag is removed first and then
                // added back with its new value.
                if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted))
                    doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted);
                if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn))
                    doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn);
                doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted, true);
                // DateTime.Now records the host's local time, not UTC.
                doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);

                data.Add(doc);
            }

            if(data.Count > 0)
                await _documentStorage.MergeDocumentBatchDataAsync(data);

            _log.LogInformation($"MarkBlobDocumentAsSoftDeleted : Completed for blob : {name}");
        }

        /// <summary>
        /// Soft-deletes the text records that MergeTextVector wrote for this entity, matching
        /// tenant, partition key and textid (which MergeTextVector sets from entity.Id).
        /// </summary>
        public async Task MarkTextDocumentAsSoftDeleted(string tenantId, DocumentStatusEntity entity)
        {
            _log.LogInformation($"MarkTextDocumentAsSoftDeleted : Mark Text Document as Soft Deleted of tenantid : {tenantId}; PartitionKey : {entity.PartitionKey}; textid : {entity.Id}");

            PeopleDataKeyFields fields = _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields;
            List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
            // The query does not filter on SoftDeleted, so records that are already soft-deleted
            // get a fresh SoftDeleteOn time.
            var docs = await _documentStorage.GetMatchedDocuments($"SELECT * FROM c WHERE c.tenantid = '{EscapeQueryValue(tenantId)}' and c.PartitionKey = '{EscapeQueryValue(entity.PartitionKey)}'" +
                $" and c.textid = '{EscapeQueryValue(entity.Id)}' ");
            _log.LogInformation($"MarkTextDocumentAsSoftDeleted : Response count is {docs.Count} and Mark Text Document as Soft Deleted of tenantid : {tenantId}; PartitionKey : {entity.PartitionKey}; textid : {entity.Id}");

            foreach (Dictionary<string, object> doc in docs)
            {
                _log.LogInformation($"SoftDelete Text Document {doc[fields.RowKey]}.");
                if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted))
                    doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted);
                if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn))
                    doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn);
                doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted, true);
                doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);

                data.Add(doc);
            }

            if (data.Count > 0)
                await _documentStorage.MergeDocumentBatchDataAsync(data);

            _log.LogInformation($"MarkTextDocumentAsSoftDeleted : Completed for tenantid : {tenantId}; PartitionKey : {entity.PartitionKey}; textid : {entity.Id}");
        }

        /// <summary>
        /// Soft-deletes every record of the tenant named by name, one page at a time, merging each
        /// page before the next is fetched.
        /// </summary>
        public async Task MarkAllBlobDocumentAsSoftDeleted(string name)
        {
            _log.LogInformation($"MarkAllBlobDocumentAsSoftDeleted : Mark All Blob Document as Soft Deleted for tenant : {name}");

            string continuationToken = string.Empty;
            PeopleDataKeyFields fields = _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields;
            do
            {
                List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
                // Only records not yet soft-deleted are selected, so running the method again does
                // not restamp records it has already flagged.
                var docResults = await _documentStorage.GetMatchedDocumentsWithContinuationToken($"SELECT * FROM c WHERE c.{fields.SoftDeleted} != true and c.tenantid = '{EscapeQueryValue(name)}' ", continuationToken);
                
                // When a page comes back empty the token is cleared, which ends the loop even if
                // storage still returned a token.
                continuationToken = (docResults.Item1.Count > 0)? docResults.Item2 : string.Empty;
                _log.LogInformation($"MarkAllBlobDocumentAsSoftDeleted : Response count is {docResults.Item1.Count} and Mark All Blob Document as Soft Deleted for tenant : {name}");

                foreach (Dictionary<string, object> doc in docResults.Item1)
                {
                    _log.LogInformation($"SoftDelete Blob Document {doc[fields.RowKey]}.");
                    if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted))
                        doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted);
                    if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn))
                        doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn);
                    doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted, true);
                    doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);

                    data.Add(doc);
                }
                
                // Each page is merged on its own, so a failure part-way leaves earlier pages
                // flagged and later ones unchanged.
                if (data.Count > 0)
                    await _documentStorage.MergeDocumentBatchDataAsync(data);
            }
            while (!string.IsNullOrEmpty(continuationToken));

            _log.LogInformation($"MarkAllBlobDocumentAsSoftDeleted : Completed for tenant : {name}");
        }

        /// <summary>
        /// Second removal stage for one blob: only records whose parentid is name and which are
        /// already soft-deleted are selected, so MarkBlobDocumentAsSoftDeleted must run first or
        /// nothing matches.
        /// </summary>
        public async Task MarkBlobDocumentAsDeleted(string name, int cosmosDbTTLInSecs)
        {
            _log.LogInformation($"MarkBlobDocumentAsDeleted : Mark Blob Document as Deleted of blob : {name}");

            PeopleDataKeyFields fields = _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields;
            List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();

            var docs = await _documentStorage.GetMatchedDocuments($"SELECT * FROM c WHERE c.{fields.SoftDeleted} = true and c.parentid = '{EscapeQueryValue(name)}' ");
            _log.LogInformation($"MarkBlobDocumentAsDeleted : Response count is {docs.Count} and Mark Blob Document as Deleted of blob : {name}");

            foreach (Dictionary<string, object> doc in docs)
            {
                // RowKey must exist on every selected record, as in the soft-delete methods.
                _log.LogInformation($"Mark document as Deleted for {doc[fields.RowKey]}.");
                if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted))
                    doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted);
                if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn))
                    doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn);
                if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.IsDeleted))
                    doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.IsDeleted);
                // ttl is the item-level property Cosmos DB reads to expire an item after that many
                // seconds when time-to-live is enabled on the container; an existing value is
                // removed so Add can set the new one.
                if (doc.ContainsKey("ttl"))
                    doc.Remove("ttl");

                // SoftDeleted goes back to false and IsDeleted to true. Records in this state no
                // longer match the soft-deleted filters, so they are not picked up twice, while
                // DeleteDocuments finds them by IsDeleted.
                doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted, false);
                doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);
                doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.IsDeleted, true);
                doc.Add("ttl", cosmosDbTTLInSecs);

                data.Add(doc);
            }

            if(data.Count > 0)
                await _documentStorage.MergeDocumentBatchDataAsync(data);

            _log.LogInformation($"MarkBlobDocumentAsDeleted : Completed for blob : {name}");
        }

        /// <summary>
        /// Second removal stage for one text entry; it selects by the same tenant, partition key
        /// and textid as MarkTextDocumentAsSoftDeleted, plus SoftDeleted = true.
        /// </summary>
        public async Task MarkTextDocumentAsDeleted(string tenantId, DocumentStatusEntity entity, int cosmosDbTTLInSecs)
        {
            _log.LogInformation($"MarkTextDocumentAsDeleted : Mark Text Document as Deleted of tenantid : {tenantId}; PartitionKey : {entity.PartitionKey}; textid : {entity.Id}");

            PeopleDataKeyFields fields = _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields;
            List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
            // Without an earlier soft-delete for the same entity this query returns nothing and
            // the method only logs.
            var docs = await _documentStorage.GetMatchedDocuments($"SELECT * FROM c WHERE c.{fields.SoftDeleted} = true and c.tenantid = '{EscapeQueryValue(tenantId)}' and c.PartitionKey = '{EscapeQueryValue(entity.PartitionKey)}'" +
                $" and c.textid = '{EscapeQueryValue(entity.Id)}' ");
            _log.LogInformation($"MarkTextDocumentAsDeleted : Response count is {docs.Count} and Mark Text Document as Deleted of tenantid : {tenantId}; PartitionKey : {entity.PartitionKey}; textid : {entity.Id}");

            foreach (Dictionary<string, object> doc in docs)
            {
                _log.LogInformation($"Mark document as Deleted for {doc[fields.RowKey]}.");
                if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted))
                    doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted);
                if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn))
                    doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn);
                if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.IsDeleted))
                    doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.IsDeleted);
                if (doc.ContainsKey("ttl"))
                    doc.Remove("ttl");

                doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted, false);
                doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);
                doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.IsDeleted, true);
                doc.Add("ttl", cosmosDbTTLInSecs);

                data.Add(doc);
            }

            if (data.Count > 0)
                await _documentStorage.MergeDocumentBatchDataAsync(data);

            _log.LogInformation($"MarkTextDocumentAsDeleted : Completed for tenantid : {tenantId}; PartitionKey : {entity.PartitionKey}; textid : {entity.Id}");
        }

        /// <summary>
        /// Tenant-wide second stage, paging like MarkAllBlobDocumentAsSoftDeleted. Records marked
        /// here leave the SoftDeleted = true filter, and an empty page clears the token and ends
        /// the loop.
        /// </summary>
        public async Task MarkAllBlobDocumentAsDeleted(string name, int cosmosDbTTLInSecs)
        {
            _log.LogInformation($"MarkAllBlobDocumentAsDeleted : Mark All Blob Document as Deleted of tenant : {name}");

            string continuationToken = string.Empty;
            PeopleDataKeyFields fields = _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields;
            do
            {
                List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
                // Only soft-deleted records of the tenant are selected; records still active are
                // left alone.
                var docResults = await _documentStorage.GetMatchedDocumentsWithContinuationToken($"SELECT * FROM c WHERE c.{fields.SoftDeleted} = true and c.tenantid = '{EscapeQueryValue(name)}' ", continuationToken);
                
                continuationToken = (docResults.Item1.Count > 0) ? docResults.Item2 : string.Empty;
                _log.LogInformation($"MarkAllBlobDocumentAsDeleted : Response count is {docResults.Item1.Count} and Mark All Blob Document as Deleted of tenant : {name}");

                foreach (Dictionary<string, object> doc in docResults.Item1)
                {
                    _log.LogInformation($"Mark document as Deleted for {doc[fields.RowKey]}.");
                    if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted))
                        doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted);
                    if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn))
                        doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn);
                    if (doc.ContainsKey(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.IsDeleted))
                        doc.Remove(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.IsDeleted);
                    if (doc.ContainsKey("ttl"))
                        doc.Remove("ttl");

                    doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted, false);
                    doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);
                    doc.Add(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.IsDeleted, true);
                    // Every record in the page gets the same ttl, so records marked in one call
                    // expire together if the container honours ttl.
                    doc.Add("ttl", cosmosDbTTLInSecs);
                    data.Add(doc);
                }
                
                if (data.Count > 0)
                    await _documentStorage.MergeDocumentBatchDataAsync(data);
            }
            while (!string.IsNullOrEmpty(continuationToken));

            _log.LogInformation($"MarkAllBlobDocumentAsDeleted : Completed for tenant : {name}");
        }
        /// <summary>
        /// Writes the embedding outcome onto the entity's status row in the status container. It
        /// does nothing when that container was not configured or when no row matches.
        /// </summary>
        public async Task UpdateDocumentProcessStatus(DocumentStatusEntity entity, bool isCompleted, string description)
        {
            _log.LogInformation($"UpdateDocumentProcessStatus : Update vectorized document entity to update status : {entity.Id} {entity.PartitionKey}");
            if (_documentStatusStorage == null)
            {
                _log.LogInformation($"UpdateDocumentProcessStatus : Skipped because no document status storage container configured for entity: {entity.Id} {entity.PartitionKey}");
                return;
            }

            PeopleDataKeyFields fields = _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields;
            // Matches on the configured Id and PartitionKey field names, with both values escaped;
            // the result is a single record as a dictionary or null.
            var statusDoc = await _documentStatusStorage.GetMatchedDocument($"SELECT * FROM c WHERE c.{fields.Id} = '{EscapeQueryValue(entity.Id)}' and c.{fields.PartitionKey} = '{EscapeQueryValue(entity.PartitionKey)}' ", true);
            // A null or empty result counts as no match and is only logged.
            if (statusDoc != null && statusDoc.Count > 0)
            {
                _log.LogInformation($"UpdateDocumentProcessStatus : Response count is {statusDoc.Count} : {entity.Id} {entity.PartitionKey}");
                if (statusDoc.ContainsKey("EmbeddingStatus"))
                    statusDoc.Remove("EmbeddingStatus");
                if (statusDoc.ContainsKey("EmbeddingStatusMessage"))
                    statusDoc.Remove("EmbeddingStatusMessage");
                // Success writes Initialized, not a completed state. On success the message is
                // cleared and description is ignored.
                statusDoc.Add("EmbeddingStatus", isCompleted ? EmbeddingStatus.Initialized : EmbeddingStatus.Error);
                statusDoc.Add("EmbeddingStatusMessage", isCompleted ? string.Empty : description);

                // The whole status record is upserted with the two status fields replaced, so
                // every other field keeps the value read by the query above.
                await _documentStatusStorage.UpsertDataAsync(statusDoc);
                _log.LogInformation($"UpdateDocumentProcessStatus : Completed for : {entity.Id} {entity.PartitionKey}");
            }
            else
            {
                _log.LogInformation($"UpdateDocumentProcessStatus : No Matching data to update status for : {entity.Id} {entity.PartitionKey}");
            }
        }

        /// <summary>
        /// Writes a single text entry and its embedding as one row. The row is keyed by the entity
        /// id and stored under the entity's partition key, with SoftDeleted and IsDeleted set to
        /// false.
        /// </summary>
        public async Task MergeTextVector(DocumentVectorProcessInput documentVectorProcessInput, DocumentChunk chunk)
        {
            _log.LogInformation($"MergeTextVector : Update vectorized text along with status : {documentVectorProcessInput.Entity.Id} {documentVectorProcessInput.Entity.PartitionKey}");
            
            List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
            PeopleDataKeyFields fields = _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields;
            // EntityType is the part of PartitionKey up to and including its first hyphen: "P-123"
            // gives "P-". Without a hyphen IndexOf returns -1, so the length is 0 and EntityType
            // is empty. A null PartitionKey throws here.
            Dictionary<string, object> keyValues = new()
                    {
                        { "textid", documentVectorProcessInput.Entity.Id },
                        { fields.PartitionKey, documentVectorProcessInput.Entity.PartitionKey },
                        { "RowKey", documentVectorProcessInput.Entity.Id },                        
                        { "tenantid", documentVectorProcessInput.TenantId },
                        { "EntityType", documentVectorProcessInput.Entity.PartitionKey.Substring(0, documentVectorProcessInput.Entity.PartitionKey.IndexOf('-')+1) },
                        { "content_embedding", chunk.ContentVector },
                        { "content_text", documentVectorProcessInput.Text },
                        { _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleted, false },
                        { _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now },
                        { _documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.IsDeleted, false },
                    };
            
            // Each top-level property in the Properties JSON is added to the row after the
            // built-in fields, so a property with the same name, including a flag or RowKey,
            // overwrites the built-in value.
            if(!string.IsNullOrEmpty(documentVectorProcessInput.Properties))
            {
                // Properties must be a JSON object; invalid JSON makes Parse throw, and an array
                // or scalar root makes EnumerateObject throw, before anything is written. The
                // using disposes the parsed document once the loop ends.
                using var doc = JsonDocument.Parse(documentVectorProcessInput.Properties);
                foreach (var prop in doc.RootElement.EnumerateObject())
                    keyValues[prop.Name] = Utility.ConvertJsonElement(prop.Value);
            }
            // The row is always added, so the batch always holds exactly one record.
            data.Add(keyValues);
            if (data.Count > 0)
               await _documentStorage.MergeDocumentBatchDataAsync(data);
            else
               _log.LogInformation($"MergeTextVector : No Matching data to update for : {documentVectorProcessInput.Entity.Id} {documentVectorProcessInput.Entity.PartitionKey}");

        }

        /// <summary>
        /// Final removal stage: asks storage to delete documents whose IsDeleted field equals
        /// "true", meaning those marked by the delete methods above. Nothing else is filtered, so
        /// it covers all tenants in the container.
        /// </summary>
        public async Task DeleteDocuments()
        {
            _log.LogInformation("DeleteDocuments : started.");

            // The value is passed as the string "true" rather than a boolean; how that is compared
            // against the stored flag is left to the storage implementation.
            await _documentStorage.DeleteDocumentData(_documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.Fields.IsDeleted, "true");

            _log.LogInformation("DeleteDocuments : Completed.");
        }
    }
}
