/*
 * Reads and writes persona files and plain text in the root blob container named by the storage
 * configuration, through one BlobManager created in the constructor. In every method the tenantId
 * parameter plays no part in locating the blob, so names resolve within that single container.
 * GetPersona expects the blob to hold Base64 text. It decodes that text into bytes and
 * deserializes them into a GenericPropertyQueryCriteria. ListPersonas returns file names under a
 * prefix together with a DateTime for each.
 */
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Utilities;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.AzureStorage
{
    public class PersonaStorageClient : global::Zenlatro.PeopleSync.Core.Interfaces.IPeopleSyncPersona
    {
        private readonly BlobManager _blobContainer;
        private readonly string _blobContainerName;
        private readonly EnvironmentConfiguration _syncRequest;
        private ILogger _log;

        public PersonaStorageClient(EnvironmentConfiguration configuration, ILogger log)
        {
            _log = log;
            // A null configuration fails here, before the container name and connection string are
            // read from it.
            _syncRequest = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _blobContainerName = _syncRequest.StorageConfiguration.RootBlobContainer;
            this._blobContainer = new BlobManager(_syncRequest.StorageConfiguration.AzureStorageConnectionString, _blobContainerName, false);
        }

        public async Task DeleteFile(string tenantId, string fileName)
        {
            await _blobContainer.DeleteFileAsync(fileName);
        }

        public async Task<GenericPropertyQueryCriteria> GetPersona(string tenantId, string personaName)
        {
            _log.LogInformation($"GetPersona: started for personaName = {personaName}");
            var blob = await _blobContainer.GetBlob(personaName);
            var content = "";
            // When the blob does not exist, the download is skipped and content stays empty, so no
            // exception is raised at this step.
            if (await blob.ExistsAsync())
            {
                var result = await blob.DownloadContentAsync();
                content = result.Value.Content.ToString();
            }
            // The stored text is Base64, so it is decoded to bytes before deserialization; text
            // that is not valid Base64 makes Convert.FromBase64String throw a FormatException.
            var genericPropertyQueryCriterialist = Serializer.Deserialize<GenericPropertyQueryCriteria>(Convert.FromBase64String(content));
            _log.LogInformation($"GetPersona: completed for personaName = {personaName}");
            return genericPropertyQueryCriterialist;

        }

        public async Task<Dictionary<string, DateTime>> ListPersonas(string tenantId, string blobPrefix)
        {
            // The dictionary maps each blob name under blobPrefix to a DateTime supplied by
            // BlobManager.
            return await _blobContainer.GetFileListAsync(blobPrefix);
        }

        public async Task<string> ReadText(string tenantId, string fileName)
        {
            return await _blobContainer.ReadFileAsync(fileName);
        }

        public async Task WriteText(string tenantId, string fileName, string content)
        {
            await _blobContainer.WriteFileAsync(fileName, content);
        }

        /// <summary>
        /// Persona rows of a user live in the people store (Cosmos.Storage), not in this blob store.
        /// </summary>
        public Task<List<Dictionary<string, object>>> GetPersonaEntity(string tenantId, object persona, string userId)
            => throw new NotSupportedException("Persona rows are read from the people store, not from the persona blob store.");
    }
}
