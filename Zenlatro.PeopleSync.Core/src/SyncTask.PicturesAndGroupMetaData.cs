using Zenlatro.PeopleSync.Core.Interfaces;

namespace Zenlatro.PeopleSync.Core;

public partial class SyncTask
{
    /// <summary>
    /// Stores the user's picture from the source under the normalized alias; a user without a
    /// picture gets the default picture. Nothing happens without a picture store.
    /// </summary>
    private async Task DownloadAndSaveProfilePicture(IPeopleSyncProfilePictureStorage pictureStorage, string tenant, string userId, string aliasKey)
    {
        if (pictureStorage == null)
            return;

        var picture = await _syncSources[tenant].GetUserProfilePicture(userId);
        await pictureStorage.AddOrUpdateProfilePicture(
                        Utility.GetProfilePictureFileName(aliasKey),
                        picture != null && picture.Length > 0 ? picture : _defaultProfilePicture
                    );
    }

    /// <summary>
    /// The metadata of a group the membership constraint reported as not found.
    /// </summary>
    private bool AddGroupMetaData(KeyValuePair<string, Dictionary<string, object>> entity, out Dictionary<string, object> properties)
    {
        properties = new Dictionary<string, object>();
        return AddGroupMetaData(entity.Value, ref properties);
    }
}
