/*
 * Keeps persona definitions and text files as blobs in one root container, and builds persona rows
 * for a user from a users table. The constructor decides on credentials once. If the connection
 * string has an AccountKey segment, both clients come from the connection string. Otherwise blob
 * and table endpoints are built from AccountName and EndpointSuffix and use
 * DefaultAzureCredential. It also creates the container if it is missing. ListPersonas pages
 * through blob names under a prefix, while GetPersona, ReadText, WriteText and DeleteFile each act
 * on one blob by name. GetPersonaEntity queries the users table and passes each matching row to
 * Utility.GetPersonaRow, which is the only place tenantId is used.
 */
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Exceptions;
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Azure;
using Azure.Data.Tables;
using Azure.Storage.Blobs;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Storage.AzureStorage
{
    public class PersonaStorageClient : IPeopleSyncPersona
    {
        private readonly StorageConfiguration _syncRequest;
        private readonly BlobServiceClient _blobServiceClient;
        private readonly BlobContainerClient _blobContainerClient;
        private readonly TableClient _usersTableClient;

        public PersonaStorageClient(StorageConfiguration syncRequest)
        {
            _syncRequest = syncRequest;
            bool delegateTokenCredential;
            // True when the connection string has no AccountKey, which selects token
            // authentication for both the blob and the table client.
            delegateTokenCredential = !CommonUtility.TryGetValueByKey(_syncRequest.AzureStorageConnectionString, ';', "AccountKey", out var accessKey);

            var dictionaryBlobConnection = Utility.ParseConnectionString(_syncRequest.AzureStorageConnectionString);
            var accountName = dictionaryBlobConnection["AccountName"];
            var endPointSuffix = dictionaryBlobConnection["EndpointSuffix"];

            _blobServiceClient = delegateTokenCredential
                ? new BlobServiceClient(new Uri($"https://{accountName}.blob.{endPointSuffix}"), new Azure.Identity.DefaultAzureCredential())
                : new BlobServiceClient(_syncRequest.AzureStorageConnectionString);

            _blobContainerClient = _blobServiceClient.GetBlobContainerClient(_syncRequest.RootBlobContainer);
            _blobContainerClient.CreateIfNotExists();

            // The users table, with the same credential choice, for the persona rows of a user.
            _usersTableClient = delegateTokenCredential
                ? new TableClient(new Uri($"https://{accountName}.table.{endPointSuffix}"), _syncRequest.TableName.Users, new Azure.Identity.DefaultAzureCredential())
                : new TableClient(_syncRequest.AzureStorageConnectionString, _syncRequest.TableName.Users);
        }
        public async Task<Dictionary<string, DateTime>> ListPersonas(string tenantId, string blobPrefix)
        {
            var blobLists = new Dictionary<string, DateTime>();

            var cancellationToken = new System.Threading.CancellationToken();
            string continuationToken = null;
            do
            {
                // AsPages starts at the saved continuation token; the outer loop repeats only
                // while the last page seen still carries a non-empty token.
                var asyncResult = _blobContainerClient.GetBlobsAsync(prefix: blobPrefix).AsPages(continuationToken).WithCancellation(cancellationToken);
                await foreach (Page<Azure.Storage.Blobs.Models.BlobItem> page in asyncResult)
                {
                    foreach (var blobItem in page.Values)
                    {
                        // Removes any "root/" text and URL-decodes the rest; with root "personas",
                        // "personas/a%20b" becomes "a b".
                        var blobName = WebUtility.UrlDecode(blobItem.Name.Replace(_syncRequest.RootBlobContainer + "/", ""));
                        // The DateTime value drops the offset from LastModified.
                        var lastModified = blobItem.Properties.LastModified.Value.DateTime;
                        // Add throws if two blob names decode to the same key.
                        blobLists.Add(blobName, lastModified);
                    }
                    continuationToken = page.ContinuationToken;
                }
            }
            while (!String.IsNullOrEmpty(continuationToken));
            return blobLists;
        }

        public async Task<GenericPropertyQueryCriteria> GetPersona(string tenantId, string personaName)
        {
            var blob = _blobContainerClient.GetBlobClient(personaName);
            // GetPropertiesAsync raises RequestFailedException when the blob does not exist, so a
            // missing persona fails at this call.
            await blob.GetPropertiesAsync();
            var content = string.Empty;
            if (await blob.ExistsAsync())
            {
                var downloadResult = await blob.DownloadContentAsync();
                content = downloadResult.Value.Content.ToString();
            }
            // The blob text is Base64; the decoded bytes are handed to Serializer to rebuild the
            // query criteria.
            return Serializer.Deserialize<GenericPropertyQueryCriteria>(Convert.FromBase64String(content));
        }
        public async Task WriteText(string tenantId, string fileName, string content)
        {
            if (!String.IsNullOrEmpty(fileName))
            {
                var blob = _blobContainerClient.GetBlobClient(fileName);
                // Overwrite is set, so an existing blob with this name is replaced; an empty file
                // name is skipped without error.
                await blob.UploadAsync(BinaryData.FromString(content), true);
            }
        }
        public async Task<string> ReadText(string tenantId, string fileName)
        {
            var blob = _blobContainerClient.GetBlobClient(fileName);
            var content = string.Empty;
            // A missing blob gives an empty string instead of an error.
            if (await blob.ExistsAsync())
            {
                var downloadResult = await blob.DownloadContentAsync();
                content = downloadResult.Value.Content.ToString();
            }
            return content;
        }
        public async Task DeleteFile(string tenantId, string fileName)
        {
            if (!String.IsNullOrEmpty(fileName))
            {
                var blob = _blobContainerClient.GetBlobClient(fileName);
                // Deleting a blob that does not exist is not an error.
                await blob.DeleteIfExistsAsync();
            }
        }

        /// <summary>
        /// The user's row (RowKey: the normalized user id) is matched against the persona's
        /// expression; a match gives one persona row: the keys, the persona and site, and the
        /// persona's selected columns the user has.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetPersonaEntity(string tenantId, object persona, string userId)
        {
            // Throws InvalidCastException unless the caller passes a PersonaInfo.
            var info = (PersonaInfo)persona;
            var result = new List<Dictionary<string, object>>();
            string rowKey = Utility.GetNormalizedAliasKey(userId);

            // Filters on RowKey alone across all partitions, so more than one user row can match.
            await foreach (var user in _usersTableClient.QueryAsync<TableEntity>(e => e.RowKey == rowKey))
            {
                var data = user.ToDictionary(k => k.Key, k => k.Value);
                // Each row is passed both as a dictionary and as a JObject; a null result means no
                // match and adds nothing.
                if (Utility.GetPersonaRow(_syncRequest, tenantId, info, userId, JObject.FromObject(data), data.TryGetValue) is { } row)
                    result.Add(row);
            }
            return result;
        }
    }
}
