/*
 * Turns queue messages about tenant documents into vector-store operations: a JSON message is
 * deserialized into DocumentQueueData, and GetEmbeddingChunk or ValidateQueueMessage converts it
 * into a DocumentVectorProcessInput that the merge, delete, reset and status methods then consume.
 * A blob message is accepted only when the storage account in its URL matches the account named in
 * the configured AI assets connection string, while a text message carries its content inline and
 * becomes a single chunk. All methods share configuration read from environment variables once,
 * when the type initializes, plus one cached DocumentVectorManager, and each call builds its own
 * DocumentVectorAdmin. Failures are logged, recorded as an incomplete process status for PUT
 * messages whose entity has an id in most methods, and rethrown as a new Exception naming the path
 * or text id.
 */
using Zenlatro.Ai.Common.Interfaces;
using Zenlatro.Ai.Embedding;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.AzureFunctions.Core;

/// <summary>
/// The class keeps no per-call state beyond the manager cache; every public method takes an ILogger
/// and either a raw queue string or a DocumentVectorProcessInput produced earlier, so the fields of
/// that input decide which branch runs.
/// </summary>
public static class DocumentVectorProcessor
{
    /// <summary>
    /// A non-empty value here makes the class cloud hosted and becomes the connection string passed
    /// to ConfigGenerator in place of ZenlatroConnection.
    /// </summary>
    private static readonly string PortalConnectionString = Environment.GetEnvironmentVariable("PortalConnectionString") ?? string.Empty;
    private static readonly string ZenlatroConnection = Environment.GetEnvironmentVariable("ZenlatroConnection") ?? string.Empty;
    /// <summary>
    /// When PortalConnectionString is set, the class is treated as cloud hosted and uses it for
    /// configuration. Otherwise it falls back to ZenlatroConnection.
    /// </summary>
    private static readonly bool IsCloudHosted = !string.IsNullOrEmpty(PortalConnectionString);
    /// <summary>
    /// Defaults to 6 when unset; int.Parse throws on a non-numeric value, which fails type
    /// initialization and with it every method of the class.
    /// </summary>
    private static readonly int MaxSearchIndexCount = int.Parse(Environment.GetEnvironmentVariable("MaxSearchIndexCount") ?? "6");
    /// <summary>
    /// Queue that ResetTenantDocument fills with PUT messages; defaults to "ai-assets".
    /// </summary>
    private static readonly string AiAssetsQueueName = Environment.GetEnvironmentVariable("AiAssetsQueueName") ?? "ai-assets";
    private static readonly string EnvironmentName = Environment.GetEnvironmentVariable("EnvironmentName") ?? string.Empty;
    /// <summary>
    /// DnsName and EnvironmentName together form the manager cache key and are also passed to
    /// ConfigGenerator and DocumentVectorManager.
    /// </summary>
    private static readonly string DnsName = Environment.GetEnvironmentVariable("DNSName") ?? "local";
    private static readonly bool ReadMetaData = Boolean.TryParse(Environment.GetEnvironmentVariable("DocumentVectorReadMetaData"), out var isReadMetaData) ? isReadMetaData : false;
    /// <summary>
    /// The variable is given in minutes and converted here, so the default of 60 minutes becomes
    /// 3600 seconds; this value is the TTL handed to each hard-delete call below.
    /// </summary>
    private static readonly int CosmosDbTTLInSecs = int.Parse(Environment.GetEnvironmentVariable("CosmosDbTTLInMinutes") ?? "60") * 60;
    /// <summary>
    /// Guards the creation of entries in _documentVectorManagers.
    /// </summary>
    private static readonly Object Lock = new Object();
    /// <summary>
    /// Static fields initialize in textual order, so this line must stay below the fields it reads;
    /// moved above them it would see null, false and 0 instead of the configured values.
    /// IsCloudHosted picks which connection string ConfigGenerator receives.
    /// </summary>
    private static readonly ConfigurationSettings _config = new ConfigGenerator(IsCloudHosted, IsCloudHosted ? PortalConnectionString : ZenlatroConnection, MaxSearchIndexCount, DnsName, EnvironmentName).Configuration;
    /// <summary>
    /// Holds at most one entry per process, since its key is built only from the static DnsName and
    /// EnvironmentName.
    /// </summary>
    private static readonly Dictionary<string, DocumentVectorManager> _documentVectorManagers = new Dictionary<string, DocumentVectorManager>();
    /// <summary>
    /// Returns the shared manager, creating it on first use; the key is checked once before taking
    /// the lock and again inside it, so two callers arriving together do not both add the same key,
    /// which would make Dictionary.Add throw. The manager is constructed with the ILogger of the
    /// first caller only; loggers passed on later calls never reach it.
    /// </summary>
    private static DocumentVectorManager GetDocumentVectorManager(ILogger log)
    {
        // For example DnsName "local" with an empty EnvironmentName gives the key "local-".
        string key = $"{DnsName}-{EnvironmentName}";
        if (!_documentVectorManagers.ContainsKey(key))
        {
            lock (Lock)
            {
                if (!_documentVectorManagers.ContainsKey(key))
                {
                    _documentVectorManagers.Add(key, new DocumentVectorManager(_config, DnsName, EnvironmentName, log));
                }
            }
        }
        return _documentVectorManagers[key];
    }

    /// <summary>
    /// Reads one queue message and returns what later steps need: for a blob, the account,
    /// container-qualified path, decoded metadata and chunks; for text, the text, properties and a
    /// single chunk. An early return leaves Chunks unset and, for invalid content, sets
    /// IsValidDocument to false; for PUT messages with an entity id the reason is also written as
    /// an incomplete process status.
    /// </summary>
    public static async Task<DocumentVectorProcessInput> GetEmbeddingChunk(string myQueueItem, ILogger log)
    {
        var documentVectorProcessInput = new DocumentVectorProcessInput();
        // Trace identifier prefixed to failure descriptions in the catch block; it is empty when
        // no Activity is current.
        var requestId = Activity.Current?.RootId ?? Activity.Current?.TraceId.ToString() ?? string.Empty;
        // The result is used without a null check: the log line below and the later Entity
        // accesses dereference it directly.
        var documentQueueData = JsonConvert.DeserializeObject<DocumentQueueData>(myQueueItem);
        log.LogInformation($"GetEmbeddingChunk is in progress for '{documentQueueData.BlobAbsolutePath}'.");
        var documentVectorManager = GetDocumentVectorManager(log);
        // Only a non-empty ContainerName is passed on; a null entity, a null name or an empty name
        // all become null.
        var tenantContainer = documentQueueData?.Entity?.ContainerName is { Length: > 0 } containerName
            ? containerName
            : null;
        // Blob messages always use the prefix "D-"; text messages take the PartitionKey up to and
        // including its first '-', so "T-42" yields "T-", and a key without '-' yields an empty
        // prefix because IndexOf returns -1 and Substring(0, 0) is empty. This runs before the try
        // block, so a failure here is neither recorded nor wrapped.
        var documentVectorAdmin = new DocumentVectorAdmin(documentVectorManager, log, string.IsNullOrEmpty(documentQueueData.BlobAbsolutePath) ? $"{documentQueueData.Entity.PartitionKey.Substring(0, documentQueueData.Entity.PartitionKey.IndexOf('-') + 1)}" : "D-", tenantContainer);
        // These fields are copied before the try block so the catch can still report the
        // operation, entity and path when anything later fails.
        documentVectorProcessInput.Operation = documentQueueData.Operation;
        documentVectorProcessInput.Entity = documentQueueData.Entity;
        documentVectorProcessInput.BlobAbsolutePath = documentQueueData.BlobAbsolutePath;
        documentVectorProcessInput.TenantId = documentQueueData.TenantId;
        try
        {
            // A blob path takes priority; the text branch is reached only when the path is null or
            // empty.
            if (!string.IsNullOrEmpty(documentQueueData.BlobAbsolutePath))
            {
                var (aiAssetsStorageAccount, aiAssetsStorageContainer, blobPath) = ProcessPath(documentQueueData.BlobAbsolutePath);
                var blobPathWithContainer = $"{aiAssetsStorageContainer}/{blobPath}";
                // Falls back to the whole connection string when it has no AccountName term, so
                // the comparison below then succeeds only if that setting is the account name
                // itself.
                var aiAssetsStorageAccountFromKeyVault = GetAccountNameFromConnectionString(documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.AiAssetsStorageConnectionString) ?? documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.AiAssetsStorageConnectionString;
                // Account names are compared case-insensitively by lowering both sides; on a
                // mismatch the message is dropped without error, and the returned input has no
                // AiAssetsStorageAccount, no chunks and no status update.
                if (aiAssetsStorageAccountFromKeyVault.ToLower() != aiAssetsStorageAccount.ToLower())
                {
                    log.LogInformation($"GetEmbeddingChunk: Key Vault AI Assets Storage account '{aiAssetsStorageAccountFromKeyVault}' not mached with Storage Account {aiAssetsStorageAccount} on queue message. " +
                        $"So skipped further processing on this request {documentQueueData.Operation}.");
                    return documentVectorProcessInput;
                }

                // A non-empty AiAssetsStorageAccount is what MarkDocumentAsSoftDeleted and
                // MarkDocumentAsDeleted later use to choose their blob branch.
                documentVectorProcessInput.AiAssetsStorageAccount = aiAssetsStorageAccountFromKeyVault;
                documentVectorProcessInput.BlobPathWithContainer = blobPathWithContainer;
                // Everything after the last '.', so "docs/a.pdf" gives "pdf"; a path with no '.'
                // makes LastIndexOf return -1 and the whole path becomes the file type.
                var fileType = (documentQueueData.BlobAbsolutePath.Substring(documentQueueData.BlobAbsolutePath.LastIndexOf('.') + 1));
                // Stays null on the first branch below, where chunks are read from a download URI;
                // only the other branch downloads into it.
                MemoryStream memoryStream = null;
                var metaData = new Dictionary<string, string>();
                var blobManager = new BlobManager(documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.AiAssetsStorageConnectionString, aiAssetsStorageContainer);
                var embeddingUtility = new Ai.Embedding.Embedding(log, aiAssetsStorageContainer);
                // File types listed by GetAzureDocumentIntelligence are read remotely through a
                // download URI; any other type is downloaded into memory first.
                if (embeddingUtility.GetAzureDocumentIntelligence().Contains(fileType))
                {
                    // Returns the download URI handed to the chunker and the client whose
                    // properties are read next.
                    var (blobDownloadUri, blobClient) = blobManager.GetBlobSasUri(blobPath);
                    // Size is taken from the blob's properties, so a zero-byte blob is rejected
                    // before any chunking is attempted.
                    var blobProperties = blobClient.GetProperties();
                    if (blobProperties.Value.ContentLength == 0)
                    {
                        documentVectorProcessInput.IsValidDocument = false;
                        log.LogWarning($"GetEmbeddingChunk: Blob Document '{blobPathWithContainer}' is 0 bytes.");
                        // Only PUT messages with an entity id get a failure status; other
                        // operations just return the invalid input.
                        if (documentQueueData.Operation == DocumentQueueType.PUT)
                        {
                            if (!string.IsNullOrEmpty(documentQueueData.Entity.Id))
                            {
                                await documentVectorAdmin.UpdateDocumentProcessStatus(documentQueueData.Entity, isCompleted: false, description: "Invalid file size: 0 KB");
                            }
                        }

                        return documentVectorProcessInput;
                    }

                    // Each metadata value is Base64-decoded to UTF-8; a value that is not valid
                    // Base64 makes FromBase64String throw, which lands in the catch block and
                    // fails the whole message.
                    foreach (var metadata in blobProperties.Value.Metadata)
                    {
                        metaData.Add(metadata.Key, DecodeBase64(metadata.Value));
                    }

                    documentVectorProcessInput.MetaData = metaData;
                    log.LogInformation($"GetEmbeddingChunk: Get chunks for Blob Document '{blobPathWithContainer}' using SaS token is in progress.");
                    // The URI is passed as the source together with the still-null stream and the
                    // decoded metadata.
                    var chunks = await embeddingUtility.GetChunksAsync(blobDownloadUri, memoryStream, metaData);
                    // A null or empty chunk list is treated as invalid content, recorded like the
                    // zero-byte case but with a "No Chunks" description naming the blob path.
                    if (chunks == null || chunks.Count == 0)
                    {
                        documentVectorProcessInput.IsValidDocument = false;
                        log.LogWarning($"GetEmbeddingChunk: No chunks are generated for Blob Document {blobPathWithContainer} due to Invalid file size: 0 KB");
                        if (documentQueueData.Operation == DocumentQueueType.PUT)
                        {
                            if (!string.IsNullOrEmpty(documentQueueData.Entity.Id))
                            {
                                await documentVectorAdmin.UpdateDocumentProcessStatus(documentQueueData.Entity, isCompleted: false, description: $"No Chunks for file: {blobPath}");
                            }
                        }
                        return documentVectorProcessInput;
                    }

                    // Chunks are stored only after the non-empty check, so on the blob branches a
                    // set Chunks list has at least one element.
                    documentVectorProcessInput.Chunks = chunks;
                    log.LogInformation($"GetEmbeddingChunk: Get chunks for Blob Document '{blobPathWithContainer}' is completed.");
                }
                else
                {
                    // Types not in that list are fully downloaded before the size check, so the
                    // content sits in memory for the chunking call below.
                    var blobClient = await blobManager.GetBlob(blobPath);
                    memoryStream = new MemoryStream();
                    var blobDownloadInfo = await blobClient.DownloadAsync();
                    await blobDownloadInfo.Value.Content.CopyToAsync(memoryStream);
                    var blobProperties = blobClient.GetProperties();
                    // Both the reported ContentLength and the number of bytes actually copied must
                    // be non-zero.
                    if (blobProperties.Value.ContentLength == 0 || memoryStream.Length == 0)
                    {
                        documentVectorProcessInput.IsValidDocument = false;
                        log.LogWarning($"GetEmbeddingChunk: Blob Document '{blobPathWithContainer}' is 0 bytes.");
                        if (documentQueueData.Operation == DocumentQueueType.PUT)
                        {
                            if (!string.IsNullOrEmpty(documentQueueData.Entity.Id))
                            {
                                await documentVectorAdmin.UpdateDocumentProcessStatus(documentQueueData.Entity, isCompleted: false, description: "Invalid file size: 0 KB");
                            }
                        }

                        return documentVectorProcessInput;
                    }

                    foreach (var metadata in blobProperties.Value.Metadata)
                    {
                        metaData.Add(metadata.Key, DecodeBase64(metadata.Value));
                    }

                    documentVectorProcessInput.MetaData = metaData;
                    log.LogInformation($"GetEmbeddingChunk: Get chunks for Blob Document '{blobPathWithContainer}' is in progress.");
                    // Here the absolute path is passed along with the filled stream, unlike the
                    // URI used in the other branch.
                    var chunks = await embeddingUtility.GetChunksAsync(documentQueueData.BlobAbsolutePath, memoryStream, metaData);
                    if (chunks == null || chunks.Count == 0)
                    {
                        documentVectorProcessInput.IsValidDocument = false;
                        log.LogWarning($"GetEmbeddingChunk: No chunks are generated for Blob Document {blobPathWithContainer} due to Invalid file size: 0 KB");
                        if (documentQueueData.Operation == DocumentQueueType.PUT)
                        {
                            if (!string.IsNullOrEmpty(documentQueueData.Entity.Id))
                            {
                                await documentVectorAdmin.UpdateDocumentProcessStatus(documentQueueData.Entity, isCompleted: false, description: $"No Chunks for file: {blobPath}");
                            }
                        }

                        return documentVectorProcessInput;
                    }

                    documentVectorProcessInput.Chunks = chunks;
                    log.LogInformation($"GetEmbeddingChunk: Get chunks for Blob Document '{blobPathWithContainer}' is completed.");
                }
            }
            else if (!string.IsNullOrEmpty(documentQueueData.Text) && !string.IsNullOrEmpty(documentQueueData.Entity.Id))
            {
                log.LogInformation($"GetEmbeddingChunk: Get chunks for text of id '{documentQueueData.Entity.Id}' and PartitionKey '{documentQueueData.Entity.PartitionKey}' is started.");
                documentVectorProcessInput.Text = documentQueueData.Text;
                // Properties is stored in its string form, or null when absent.
                documentVectorProcessInput.Properties = documentQueueData.Properties?.ToString();
                // TenantId serves both as the Embedding constructor argument and as the tenant for
                // GetTextChunksAsync; the result is one chunk, which MergeTextVector later reads
                // as Chunks[0].
                var chunk = await new Ai.Embedding.Embedding(log, documentQueueData.TenantId).GetTextChunksAsync(documentQueueData.Text, documentQueueData.TenantId);
                documentVectorProcessInput.Chunks = new List<DocumentChunk>() { chunk };
                log.LogInformation($"GetEmbeddingChunk: Get chunks for text of id '{documentQueueData.Entity.Id}' and PartitionKey '{documentQueueData.Entity.PartitionKey}' is completed.");
            }
            else
            {
                // Reached when there is no blob path and either the text or the entity id is
                // empty; no exception is raised, IsValidDocument is cleared and, for PUT with an
                // id, an "Empty Description." status is written.
                documentVectorProcessInput.IsValidDocument = false;
                log.LogWarning($"GetEmbeddingChunk: text is on 0 bytes.");
                if (documentQueueData.Operation == DocumentQueueType.PUT)
                {
                    if (!string.IsNullOrEmpty(documentQueueData.Entity.Id))
                    {
                        log.LogWarning($"GetEmbeddingChunk: text of id '{documentQueueData.Entity.Id}' and PartitionKey '{documentQueueData.Entity.PartitionKey}' is empty.");
                        await documentVectorAdmin.UpdateDocumentProcessStatus(documentQueueData.Entity, isCompleted: false, description: "Empty Description.");
                    }
                }
            }

            // The successful branches and the invalid-text branch all return here.
            return documentVectorProcessInput;
        }
        catch (Exception ex)
        {
            // The full exception, with its stack trace, appears only in this log entry; the
            // exception thrown below carries just the original message text.
            log.LogError($"GetEmbeddingChunk: Exception occurred in DocumentVectorProcessor. Exception: {ex}");
            if (documentVectorProcessInput.Operation == DocumentQueueType.PUT)
            {
                if (!string.IsNullOrEmpty(documentVectorProcessInput.Entity.Id))
                {
                    // The description is the trace id, a colon, then the message ErrorExtractor
                    // extracts from the exception text.
                    await documentVectorAdmin.UpdateDocumentProcessStatus(documentVectorProcessInput.Entity, isCompleted: false, description: $"{requestId}:{ErrorExtractor.ExtractFromResponse(ex.Message).Message}");
                }
            }

            // The rethrown message names the blob path when there is one, otherwise the entity id
            // and PartitionKey of the text.
            if (!string.IsNullOrEmpty(documentVectorProcessInput.BlobAbsolutePath))
            {
                throw new Exception($"GetEmbeddingChunk: Exception occurred in DocumentVectorProcessor for path = {documentVectorProcessInput.BlobAbsolutePath}; \"Exception: {ex.Message}\"");
            }

            throw new Exception($"GetEmbeddingChunk: Exception occurred in DocumentVectorProcessor for text of id '{documentVectorProcessInput.Entity.Id}' and PartitionKey '{documentVectorProcessInput.Entity.PartitionKey}'; \"Exception: {ex.Message}\"");
        }
    }

    /// <summary>
    /// Blob-only variant of GetEmbeddingChunk that resolves the account, container and
    /// container-qualified path without reading blob content. It also sets
    /// AiAssetsStorageContainer, which MarkAllBlobDocumentAsSoftDeleted,
    /// MarkAllBlobDocumentAsDeleted and ResetTenantDocument read and which GetEmbeddingChunk never
    /// sets.
    /// </summary>
    public static async Task<DocumentVectorProcessInput> ValidateQueueMessage(string myQueueItem, ILogger log)
    {
        var documentVectorProcessInput = new DocumentVectorProcessInput();
        var documentQueueData = JsonConvert.DeserializeObject<DocumentQueueData>(myQueueItem);
        log.LogInformation($"ValidateQueueMessage: Validate Queue message is in progress for {documentQueueData.BlobAbsolutePath}.");
        var documentVectorManager = GetDocumentVectorManager(log);
        documentVectorProcessInput.Operation = documentQueueData.Operation;
        documentVectorProcessInput.Entity = documentQueueData.Entity;
        documentVectorProcessInput.BlobAbsolutePath = documentQueueData.BlobAbsolutePath;
        documentVectorProcessInput.TenantId = documentQueueData.TenantId;
        try
        {
            // A null BlobAbsolutePath makes Split throw here, which the catch wraps; there is no
            // text fallback in this method.
            var (aiAssetsStorageAccount, aiAssetsStorageContainer, blobPath) = ProcessPath(documentQueueData.BlobAbsolutePath);
            var blobPathWithContainer = $"{aiAssetsStorageContainer}/{blobPath}";
            var aiAssetsStorageAccountFromKeyVault = GetAccountNameFromConnectionString(documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.AiAssetsStorageConnectionString) ?? documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.AiAssetsStorageConnectionString;
            // Same case-insensitive account check as in GetEmbeddingChunk; a mismatch returns an
            // input whose account and container fields stay unset, with no exception.
            if (aiAssetsStorageAccountFromKeyVault.ToLower() != aiAssetsStorageAccount.ToLower())
            {
                log.LogInformation($"ValidateQueueMessage: Key Vault AI Assets Storage account '{aiAssetsStorageAccountFromKeyVault}' not mached with Storage Account {aiAssetsStorageAccount} on queue message. " +
                    $"So skipped further processing on this request {documentQueueData.Operation}.");
                return documentVectorProcessInput;
            }

            log.LogInformation($"ValidateQueueMessage: Key Vault AI Assets Storage account '{aiAssetsStorageAccountFromKeyVault}' mached with Storage Account {aiAssetsStorageAccount} on queue message.");
            documentVectorProcessInput.AiAssetsStorageAccount = aiAssetsStorageAccountFromKeyVault;
            documentVectorProcessInput.BlobPathWithContainer = blobPathWithContainer;
            documentVectorProcessInput.AiAssetsStorageContainer = aiAssetsStorageContainer;
            return documentVectorProcessInput;
        }
        catch (Exception ex)
        {
            // Unlike most methods here, no process status is written on failure.
            log.LogError($"ValidateQueueMessage: Exception occurred in DocumentVectorProcessor. Exception: {ex}");
            throw new Exception($"ValidateQueueMessage: Exception occurred in DocumentVectorProcessor for path = {documentQueueData.BlobAbsolutePath}; \"Exception: {ex.Message}\"");
        }
    }

    /// <summary>
    /// Soft-deletes the vectors of one document. The branch depends on AiAssetsStorageAccount,
    /// which in this class only GetEmbeddingChunk and ValidateQueueMessage set, and only after a
    /// successful account match.
    /// </summary>
    public static async Task MarkDocumentAsSoftDeleted(DocumentVectorProcessInput documentVectorProcessInput, ILogger log)
    {
        var requestId = Activity.Current?.RootId ?? Activity.Current?.TraceId.ToString() ?? string.Empty;
        var documentVectorManager = GetDocumentVectorManager(log);
        // Entity must be non-null even for blob inputs, since its ContainerName is read here
        // outside the try block.
        var documentVectorAdmin = new DocumentVectorAdmin(documentVectorManager, log, string.IsNullOrEmpty(documentVectorProcessInput.BlobAbsolutePath) ? $"{documentVectorProcessInput.Entity.PartitionKey.Substring(0, documentVectorProcessInput.Entity.PartitionKey.IndexOf('-') + 1)}" : "D-", documentVectorProcessInput.Entity.ContainerName);
        try
        {
            // An empty account means a text document, deleted by TenantId and Entity instead of by
            // blob path.
            if (!string.IsNullOrEmpty(documentVectorProcessInput.AiAssetsStorageAccount))
            {
                log.LogInformation($"MarkDocumentAsSoftDeleted is in progress for '{documentVectorProcessInput.BlobPathWithContainer}'.");
                await documentVectorAdmin.MarkBlobDocumentAsSoftDeleted(documentVectorProcessInput.BlobPathWithContainer);
                log.LogInformation($"MarkDocumentAsSoftDeleted: Blob Document Vector data of document '{documentVectorProcessInput.BlobPathWithContainer}' is completed.");
            }
            else
            {
                log.LogInformation($"MarkDocumentAsSoftDeleted is in progress for partitionkey : '{documentVectorProcessInput.Entity.PartitionKey}; text id : {documentVectorProcessInput.Entity.Id}'.");
                await documentVectorAdmin.MarkTextDocumentAsSoftDeleted(documentVectorProcessInput.TenantId, documentVectorProcessInput.Entity);
                log.LogInformation($"MarkDocumentAsSoftDeleted: Text Document Vector data of partitionkey : '{documentVectorProcessInput.Entity.PartitionKey}; text id : {documentVectorProcessInput.Entity.Id}' is completed.");
            }
        }
        catch (Exception ex)
        {
            log.LogError($"MarkDocumentAsSoftDeleted: Exception occurred in DocumentVectorProcessor. Exception: {ex}");
            if (documentVectorProcessInput.Operation == DocumentQueueType.PUT)
            {
                if (!string.IsNullOrEmpty(documentVectorProcessInput.Entity.Id))
                {
                    await documentVectorAdmin.UpdateDocumentProcessStatus(documentVectorProcessInput.Entity, isCompleted: false, description: $"{requestId}:{ErrorExtractor.ExtractFromResponse(ex.Message).Message}");
                }
            }

            if (!string.IsNullOrEmpty(documentVectorProcessInput.BlobAbsolutePath))
            {
                throw new Exception($"MarkDocumentAsSoftDeleted: Exception occurred in DocumentVectorProcessor for path = {documentVectorProcessInput.BlobAbsolutePath}; \"Exception: {ex.Message}\"");
            }

            throw new Exception($"MarkDocumentAsSoftDeleted: Exception occurred in DocumentVectorProcessor for text of id '{documentVectorProcessInput.Entity.Id}' and PartitionKey '{documentVectorProcessInput.Entity.PartitionKey}'; \"Exception: {ex.Message}\"");
        }
    }

    /// <summary>
    /// Soft-deletes every blob document of the container named in AiAssetsStorageContainer, so only
    /// inputs from ValidateQueueMessage carry the container it needs. Failures are logged and
    /// rethrown without writing a process status.
    /// </summary>
    public static async Task MarkAllBlobDocumentAsSoftDeleted(DocumentVectorProcessInput documentVectorProcessInput, ILogger log)
    {
        log.LogInformation($"MarkAllBlobDocumentAsSoftDeleted is in progress for tenant '{documentVectorProcessInput.AiAssetsStorageContainer}'.");
        var documentVectorManager = GetDocumentVectorManager(log);
        // The prefix and ContainerName follow the same rule as in GetEmbeddingChunk, and Entity
        // must be non-null.
        var documentVectorAdmin = new DocumentVectorAdmin(documentVectorManager, log, string.IsNullOrEmpty(documentVectorProcessInput.BlobAbsolutePath) ? $"{documentVectorProcessInput.Entity.PartitionKey.Substring(0, documentVectorProcessInput.Entity.PartitionKey.IndexOf('-') + 1)}" : "D-", documentVectorProcessInput.Entity.ContainerName);
        try
        {
            await documentVectorAdmin.MarkAllBlobDocumentAsSoftDeleted(documentVectorProcessInput.AiAssetsStorageContainer);
            log.LogInformation($"MarkAllBlobDocumentAsSoftDeleted: Blob Document Vector data of document '{documentVectorProcessInput.AiAssetsStorageContainer}' is completed.");
        }
        catch (Exception ex)
        {
            log.LogError($"MarkAllBlobDocumentAsSoftDeleted: Exception occurred in DocumentVectorProcessor. Exception: {ex}");
            throw new Exception($"MarkAllBlobDocumentAsSoftDeleted: Exception occurred in DocumentVectorProcessor for path = {documentVectorProcessInput.AiAssetsStorageContainer}; \"Exception: {ex.Message}\"");
        }
    }

    /// <summary>
    /// Hard-delete counterpart of MarkAllBlobDocumentAsSoftDeleted for the whole container;
    /// CosmosDbTTLInSecs, 3600 by default, is passed along with the container name.
    /// </summary>
    public static async Task MarkAllBlobDocumentAsDeleted(DocumentVectorProcessInput documentVectorProcessInput, ILogger log)
    {
        log.LogInformation($"MarkAllBlobDocumentAsDeleted is in progress for tenant '{documentVectorProcessInput.AiAssetsStorageContainer}'.");
        var documentVectorManager = GetDocumentVectorManager(log);
        var documentVectorAdmin = new DocumentVectorAdmin(documentVectorManager, log, string.IsNullOrEmpty(documentVectorProcessInput.BlobAbsolutePath) ? $"{documentVectorProcessInput.Entity.PartitionKey.Substring(0, documentVectorProcessInput.Entity.PartitionKey.IndexOf('-') + 1)}" : "D-", documentVectorProcessInput.Entity.ContainerName);
        try
        {
            await documentVectorAdmin.MarkAllBlobDocumentAsDeleted(documentVectorProcessInput.AiAssetsStorageContainer, CosmosDbTTLInSecs);
            log.LogInformation($"MarkAllBlobDocumentAsDeleted: Blob Document Vector data of document '{documentVectorProcessInput.AiAssetsStorageContainer}' is completed.");
        }
        catch (Exception ex)
        {
            log.LogError($"MarkAllBlobDocumentAsDeleted: Exception occurred in DocumentVectorProcessor. Exception: {ex}");
            throw new Exception($"MarkAllBlobDocumentAsDeleted: Exception occurred in DocumentVectorProcessor for path = {documentVectorProcessInput.AiAssetsStorageContainer}; \"Exception: {ex.Message}\"");
        }
    }

    /// <summary>
    /// Places one PUT message per blob of the tenant container on AiAssetsQueueName; no vectors are
    /// changed directly here.
    /// </summary>
    public static async Task ResetTenantDocument(DocumentVectorProcessInput documentVectorProcessInput, ILogger log)
    {
        // Starts empty to request the first page; GetFileList returns the token for the next page,
        // and the loop ends when that token comes back null or empty.
        var continuationToken = string.Empty;
        var documentVectorManager = GetDocumentVectorManager(log);
        try
        {
            log.LogInformation($"ResetTenantDocument: Reset all blob document (placing message on queue) of tenant '{documentVectorProcessInput.AiAssetsStorageContainer}' is in progress.");
            // Lists blobs from the container in AiAssetsStorageContainer, using the same AI assets
            // connection string that the messages are enqueued with.
            var blobContainer = new BlobManager(documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.AiAssetsStorageConnectionString, documentVectorProcessInput.AiAssetsStorageContainer);
            do
            {
                var (blobPaths, continuationTokenNext) = await blobContainer.GetFileList(searchString: string.Empty, continuationToken);
                continuationToken = continuationTokenNext;
                foreach (var blobPath in blobPaths)
                {
                    // The message carries only the operation and the path; Entity, Text and
                    // TenantId stay unset, so in GetEmbeddingChunk its non-empty path selects the
                    // "D-" prefix.
                    var document = new DocumentQueueData();
                    document.Operation = DocumentQueueType.PUT;
                    document.BlobAbsolutePath = blobPath;
                    // Messages are enqueued one by one, so a failure part-way leaves the earlier
                    // messages already queued when the exception is rethrown.
                    Enqueue(documentVectorManager.Config.EnvironmentConfiguration.StorageConfiguration.AiAssetsStorageConnectionString, document, AiAssetsQueueName);
                }

                // The token is logged after each page, showing the progress of long listings.
                log.LogInformation($"ResetTenantDocument: Reset all blob document (placing message on queue) of tenant '{documentVectorProcessInput.AiAssetsStorageContainer}' is in progress and continuation token = {continuationToken}.");
            }
            while (!string.IsNullOrEmpty(continuationToken));

            log.LogInformation($"ResetTenantDocument: Reset all blob document (placing message on queue) of tenant '{documentVectorProcessInput.AiAssetsStorageContainer}' is completed.");
        }
        catch (Exception ex)
        {
            log.LogError($"ResetTenantDocument: Exception occurred in DocumentVectorProcessor. Exception: {ex}");
            throw new Exception($"ResetTenantDocument: Exception occurred in DocumentVectorProcessor for path = {documentVectorProcessInput.AiAssetsStorageContainer}; \"Exception: {ex.Message}\"");
        }
    }

    /// <summary>
    /// Writes the chunks and metadata produced by GetEmbeddingChunk for one blob, addressed by its
    /// container-qualified path.
    /// </summary>
    public static async Task MergeBlobDocumentVector(DocumentVectorProcessInput documentVectorProcessInput, ILogger log)
    {
        log.LogInformation($"MergeBlobDocumentVector is in progress for '{documentVectorProcessInput.BlobPathWithContainer}'.");
        var requestId = Activity.Current?.RootId ?? Activity.Current?.TraceId.ToString() ?? string.Empty;
        var documentVectorManager = GetDocumentVectorManager(log);
        var documentVectorAdmin = new DocumentVectorAdmin(documentVectorManager, log, string.IsNullOrEmpty(documentVectorProcessInput.BlobAbsolutePath) ? $"{documentVectorProcessInput.Entity.PartitionKey.Substring(0, documentVectorProcessInput.Entity.PartitionKey.IndexOf('-') + 1)}" : "D-", documentVectorProcessInput.Entity.ContainerName);
        try
        {
            // Chunks and MetaData are passed as they are; both stay unset when GetEmbeddingChunk
            // returned early.
            await documentVectorAdmin.MergeBlobDocumentVector(documentVectorProcessInput.BlobPathWithContainer, documentVectorProcessInput.Chunks, documentVectorProcessInput.MetaData);
            log.LogInformation($"MergeBlobDocumentVector: Blob Document Vector data of document '{documentVectorProcessInput.BlobPathWithContainer}' is completed.");
        }
        catch (Exception ex)
        {
            log.LogError($"MergeBlobDocumentVector: Exception occurred in DocumentVectorProcessor. Exception: {ex}");
            if (documentVectorProcessInput.Operation == DocumentQueueType.PUT)
            {
                if (!string.IsNullOrEmpty(documentVectorProcessInput.Entity.Id))
                {
                    await documentVectorAdmin.UpdateDocumentProcessStatus(documentVectorProcessInput.Entity, isCompleted: false, description: $"{requestId}:{ErrorExtractor.ExtractFromResponse(ex.Message).Message}");
                }
            }
            // Always names BlobAbsolutePath, since this method serves blob inputs only.
            throw new Exception($"MergeBlobDocumentVector: Exception occurred in DocumentVectorProcessor for path = {documentVectorProcessInput.BlobAbsolutePath}; \"Exception: {ex.Message}\"");
        }
    }

    /// <summary>
    /// Writes the single text chunk for the entity; Chunks[0] is read inside the try block, so a
    /// null or empty Chunks list raises there and is recorded and rethrown like any other failure.
    /// </summary>
    public static async Task MergeTextVector(DocumentVectorProcessInput documentVectorProcessInput, ILogger log)
    {
        log.LogInformation($"MergeTextVector is in progress for text of id '{documentVectorProcessInput.Entity.Id}' and PartitionKey '{documentVectorProcessInput.Entity.PartitionKey}'.");
        var requestId = Activity.Current?.RootId ?? Activity.Current?.TraceId.ToString() ?? string.Empty;
        var documentVectorManager = GetDocumentVectorManager(log);
        var documentVectorAdmin = new DocumentVectorAdmin(documentVectorManager, log, string.IsNullOrEmpty(documentVectorProcessInput.BlobAbsolutePath) ? $"{documentVectorProcessInput.Entity.PartitionKey.Substring(0, documentVectorProcessInput.Entity.PartitionKey.IndexOf('-') + 1)}" : "D-", documentVectorProcessInput.Entity.ContainerName);
        try
        {
            // The whole input is passed along with its first chunk, the one GetTextChunksAsync
            // produced.
            await documentVectorAdmin.MergeTextVector(documentVectorProcessInput, documentVectorProcessInput.Chunks[0]);
            log.LogInformation($"MergeTextVector: text of id '{documentVectorProcessInput.Entity.Id}' and PartitionKey '{documentVectorProcessInput.Entity.PartitionKey}' is completed.");
        }
        catch (Exception ex)
        {
            log.LogError($"MergeTextVector: Exception occurred in DocumentVectorProcessor for text of id '{documentVectorProcessInput.Entity.Id}' and PartitionKey '{documentVectorProcessInput.Entity.PartitionKey}'. Exception: {ex}");
            if (documentVectorProcessInput.Operation == DocumentQueueType.PUT)
            {
                if (!string.IsNullOrEmpty(documentVectorProcessInput.Entity.Id))
                {
                    await documentVectorAdmin.UpdateDocumentProcessStatus(documentVectorProcessInput.Entity, isCompleted: false, description: $"{requestId}:{ErrorExtractor.ExtractFromResponse(ex.Message).Message}");
                }
            }
            throw new Exception($"MergeTextVector: Exception occurred in DocumentVectorProcessor for text of id '{documentVectorProcessInput.Entity.Id}' and PartitionKey '{documentVectorProcessInput.Entity.PartitionKey}'; \"Exception: {ex.Message}\"");
        }
    }

    /// <summary>
    /// Hard-delete counterpart of MarkDocumentAsSoftDeleted with the same blob-or-text branch on
    /// AiAssetsStorageAccount; both branches pass CosmosDbTTLInSecs.
    /// </summary>
    public static async Task MarkDocumentAsDeleted(DocumentVectorProcessInput documentVectorProcessInput, ILogger log)
    {
        var requestId = Activity.Current?.RootId ?? Activity.Current?.TraceId.ToString() ?? string.Empty;
        var documentVectorManager = GetDocumentVectorManager(log);
        var documentVectorAdmin = new DocumentVectorAdmin(documentVectorManager, log, string.IsNullOrEmpty(documentVectorProcessInput.BlobAbsolutePath) ? $"{documentVectorProcessInput.Entity.PartitionKey.Substring(0, documentVectorProcessInput.Entity.PartitionKey.IndexOf('-') + 1)}" : "D-", documentVectorProcessInput.Entity.ContainerName);
        try
        {
            if (!string.IsNullOrEmpty(documentVectorProcessInput.AiAssetsStorageAccount))
            {
                log.LogInformation($"MarkDocumentAsDeleted is in progress for '{documentVectorProcessInput.BlobPathWithContainer}'.");
                await documentVectorAdmin.MarkBlobDocumentAsDeleted(documentVectorProcessInput.BlobPathWithContainer, CosmosDbTTLInSecs);
                log.LogInformation($"MarkDocumentAsDeleted: Blob Document Vector data of document '{documentVectorProcessInput.BlobPathWithContainer}' is completed.");
            }
            else
            {
                log.LogInformation($"MarkDocumentAsDeleted is in progress for partitionkey : '{documentVectorProcessInput.Entity.PartitionKey}; text id : {documentVectorProcessInput.Entity.Id}'.");
                await documentVectorAdmin.MarkTextDocumentAsDeleted(documentVectorProcessInput.TenantId, documentVectorProcessInput.Entity, CosmosDbTTLInSecs);
                log.LogInformation($"MarkDocumentAsDeleted: Text Document Vector data of partitionkey : '{documentVectorProcessInput.Entity.PartitionKey}; text id : {documentVectorProcessInput.Entity.Id}' is completed.");
            }
        }
        catch (Exception ex)
        {
            log.LogError($"MarkDocumentAsDeleted: Exception occurred in DocumentVectorProcessor. Exception: {ex}");
            if (documentVectorProcessInput.Operation == DocumentQueueType.PUT)
            {
                if (!string.IsNullOrEmpty(documentVectorProcessInput.Entity.Id))
                {
                    await documentVectorAdmin.UpdateDocumentProcessStatus(documentVectorProcessInput.Entity, isCompleted: false, description: $"{requestId}:{ErrorExtractor.ExtractFromResponse(ex.Message).Message}");
                }
            }

            if (!string.IsNullOrEmpty(documentVectorProcessInput.BlobAbsolutePath))
            {
                throw new Exception($"MarkDocumentAsDeleted: Exception occurred in DocumentVectorProcessor for path = {documentVectorProcessInput.BlobAbsolutePath}; \"Exception: {ex.Message}\"");
            }

            throw new Exception($"MarkDocumentAsDeleted: Exception occurred in DocumentVectorProcessor for text of id '{documentVectorProcessInput.Entity.Id}' and PartitionKey '{documentVectorProcessInput.Entity.PartitionKey}'; \"Exception: {ex.Message}\"");
        }
    }

    /// <summary>
    /// Marks processing of an entity as completed with an empty description; when the entity's Id
    /// or ContainerName is empty nothing is written and only the completion log line is produced.
    /// </summary>
    public static async Task UpdateDocumentProcessStatus(DocumentVectorProcessInput documentVectorProcessInput, ILogger log)
    {
        log.LogInformation($"UpdateDocumentProcessStatus is in progress for '{documentVectorProcessInput.BlobPathWithContainer}', id '{documentVectorProcessInput.Entity.Id}' and PartitionKey '{documentVectorProcessInput.Entity.PartitionKey}'.");
        var requestId = Activity.Current?.RootId ?? Activity.Current?.TraceId.ToString() ?? string.Empty;
        var documentVectorManager = GetDocumentVectorManager(log);
        var documentVectorAdmin = new DocumentVectorAdmin(documentVectorManager, log, string.IsNullOrEmpty(documentVectorProcessInput.BlobAbsolutePath) ? $"{documentVectorProcessInput.Entity.PartitionKey.Substring(0, documentVectorProcessInput.Entity.PartitionKey.IndexOf('-') + 1)}" : "D-", documentVectorProcessInput.Entity.ContainerName);
        try
        {
            if (!string.IsNullOrEmpty(documentVectorProcessInput.Entity?.Id) && !string.IsNullOrEmpty(documentVectorProcessInput.Entity?.ContainerName))
            {
                // isCompleted true with an empty description marks success, unlike the failure
                // writes elsewhere that carry a reason.
                await documentVectorAdmin.UpdateDocumentProcessStatus(documentVectorProcessInput.Entity, isCompleted: true, string.Empty);
            }

            log.LogInformation($"UpdateDocumentProcessStatus: Vector data of document '{documentVectorProcessInput.BlobPathWithContainer}', id '{documentVectorProcessInput.Entity.Id}' and PartitionKey '{documentVectorProcessInput.Entity.PartitionKey}' is completed.");
        }
        catch (Exception ex)
        {
            log.LogError($"UpdateDocumentProcessStatus: Exception occurred in DocumentVectorProcessor. Exception: {ex}");
            // If writing the completed status fails, a second write records it as incomplete with
            // the trace id and error message before the exception is rethrown.
            if (documentVectorProcessInput.Operation == DocumentQueueType.PUT)
            {
                if (!string.IsNullOrEmpty(documentVectorProcessInput.Entity.Id))
                {
                    await documentVectorAdmin.UpdateDocumentProcessStatus(documentVectorProcessInput.Entity, isCompleted: false, description: $"{requestId}:{ErrorExtractor.ExtractFromResponse(ex.Message).Message}");
                }
            }
            if (!string.IsNullOrEmpty(documentVectorProcessInput.BlobAbsolutePath))
            {
                throw new Exception($"UpdateDocumentProcessStatus: Exception occurred in DocumentVectorProcessor for path = {documentVectorProcessInput.BlobAbsolutePath}; \"Exception: {ex.Message}\"");
            }

            throw new Exception($"UpdateDocumentProcessStatus: Exception occurred in DocumentVectorProcessor for text of id '{documentVectorProcessInput.Entity.Id}' and PartitionKey '{documentVectorProcessInput.Entity.PartitionKey}'; \"Exception: {ex.Message}\"");
        }
    }

    private static (string, string, string) ProcessPath(string path)
    {
        var substrings = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        // The scheme and host are stripped only when the first segment is "https:" in any letter
        // case; otherwise the path is kept whole at this step.
        var result = substrings.Length >= 2 && substrings[0].ToLower() == "https:" ? RemoveFirst(path.Replace($"{substrings[0]}//", ""), $"{substrings[1]}/") : path;
        // Only the first occurrence of the segment followed by '/' is removed, so a later folder
        // with the same name as the container stays in the blob path.
        result = substrings.Length >= 3 ? RemoveFirst(result, $"{substrings[2]}/") : result;
        // The account is the first dot-separated label of the second segment, "acct" in the
        // example; with fewer than two segments it is empty. Segment positions are read the same
        // way whether or not the scheme was present, so only the https form yields the layout
        // traced above.
        var aiAssetsStorageAccountValues = substrings.Length >= 2 ? substrings[1].Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
        return (aiAssetsStorageAccountValues.Length > 0 ? aiAssetsStorageAccountValues[0] : string.Empty, substrings.Length >= 3 ? substrings[2] : string.Empty, result);
    }

    /// <summary>
    /// NameValueCollection returns null for a missing key, which lets callers fall back with ??;
    /// for "DefaultEndpointsProtocol=https;AccountName=acct" the result is "acct".
    /// </summary>
    private static string? GetAccountNameFromConnectionString(string connectionString) => ParseConnectionString(connectionString)["AccountName"];

    /// <summary>
    /// Splits on ';' into terms and each term at its first '=' only, so values that themselves
    /// contain '=' stay intact; terms without '=' are skipped and a repeated key keeps its last
    /// value.
    /// </summary>
    private static NameValueCollection ParseConnectionString(string connectionString)
    {
        var parameters = connectionString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        var result = new NameValueCollection();

        foreach (string term in parameters)
        {
            string[] strArray = term.Split(new char[] { '=' }, 2);
            if (strArray.Length == 2)
            {
                result[strArray[0]] = strArray[1];
            }
        }

        return result;
    }

    /// <summary>
    /// Removes only the first ordinal match of segment; when there is none the value is returned
    /// unchanged.
    /// </summary>
    private static string RemoveFirst(string value, string segment)
    {
        var index = value.IndexOf(segment, StringComparison.Ordinal);
        return index < 0 ? value : value.Remove(index, segment.Length);
    }

    /// <summary>
    /// Throws FormatException when the value is not valid Base64; the decoded bytes are read as
    /// UTF-8.
    /// </summary>
    private static string DecodeBase64(string value)
    {
        var valueBytes = System.Convert.FromBase64String(value);
        return System.Text.Encoding.UTF8.GetString(valueBytes);
    }

    /// <summary>
    /// Builds a new QueueManager for every message; visibilityDelay, 0 by default, is handed to
    /// InsertEntity unchanged, and ResetTenantDocument relies on that default.
    /// </summary>
    private static void Enqueue(string connection, dynamic documentData, string queueName, int visibilityDelay = 0)
    {
        var queueManager = new QueueManager(connection, queueName);
        queueManager.InsertEntity(documentData, visibilityDelay);
    }
}
