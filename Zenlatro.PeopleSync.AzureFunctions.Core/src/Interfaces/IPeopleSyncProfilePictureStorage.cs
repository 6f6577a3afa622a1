namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// The tenant's profile picture container (012's AzureStorage.ProfileStorage).
/// </summary>
public interface IPeopleSyncProfilePictureStorage
{
    Task AddOrUpdateProfilePicture(string filename, byte[] filecontent);

    Task DeleteProfilePicture(string filename);
}
