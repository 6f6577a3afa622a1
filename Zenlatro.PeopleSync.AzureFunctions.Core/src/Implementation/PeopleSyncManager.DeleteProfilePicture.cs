/*
 * Deletes a user's stored profile pictures by reading the user's stored record and, for each
 * listed field present in it, turning that field's value into a picture file name and deleting
 * that file. Nothing is read or deleted when no picture storage was supplied or the field list is
 * empty.
 */
using Microsoft.Extensions.Logging;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;

public partial class PeopleSyncManager : IPeopleSyncManager
{
    /// <summary>
    /// Deletes the stored profile pictures named by the listed fields of the user's stored record
    /// (as PicturePostProcessing of PeopleSyncManager.GraphUsers does).
    /// </summary>
    private async Task DeleteProfilePictureAsync(string partitionKey, string objectId, List<string> savePictureAsList)
    {
        if (_profilePictureStorage != null && savePictureAsList.Count > 0)
        {
            // The record is read first because each file name comes from a value stored in it.
            var data = await _storage.User.GetData(partitionKey, objectId);
            if (data != null && data.Count > 0)
            {
                foreach (var item in savePictureAsList)
                {
                    // A listed field that the stored record lacks is skipped.
                    if (data.ContainsKey(item))
                    {
                        _log.LogInformation($"DeleteProfilePictureAsync : {item} = {data[item]}");
                        await _profilePictureStorage.DeleteProfilePicture(Utility.GetProfilePictureFileName(data[item]));
                    }
                }
            }
        }
    }
}
