using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Core.Interfaces
{
    /// <summary>
    /// Profile Pictures Storage Interface
    /// </summary>
    public interface IPeopleSyncProfilePictureStorage
    {
        /// <summary>
        /// Add or Update profile photo in profile photos container
        /// Only update photo if it is newer
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="filecontent"></param>
        /// <returns></returns>
        Task AddOrUpdateProfilePicture(string filename, byte[] filecontent);

        /// <summary>
        /// Delete profile photo in profile photos container.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        Task DeleteProfilePicture(string filename);
    }
}
