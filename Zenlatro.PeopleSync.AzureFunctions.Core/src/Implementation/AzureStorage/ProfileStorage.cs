/*
 * Writes and deletes profile picture bytes by file name in one blob container, chosen at
 * construction from a connection string and container name.
 */
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.AzureStorage
{
    public class ProfileStorage : IPeopleSyncProfilePictureStorage
    {
        private readonly BlobManager _blobContainer;
        private readonly ILogger _log;
        public ProfileStorage(string ConnectionString, string ContainerName, ILogger log)
        {
            _log = log;
            _blobContainer = new BlobManager(ConnectionString, ContainerName);
        }
        public async Task AddOrUpdateProfilePicture(string filename, byte[] filecontent)
        {
            // The file name passed in is used directly as the blob name in the container.
            await _blobContainer.WriteFileAsync(filename, filecontent);
        }

        public async Task DeleteProfilePicture(string filename)
        {
            await _blobContainer.DeleteFileAsync(filename);
        }
    }
}
