using System.Collections.Generic;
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

        /// <summary>
        /// Text of a file in the picture store; empty when it does not exist.
        /// </summary>
        Task<string> ReadText(string tenantId, string fileName);

        /// <summary>
        /// Writes (or overwrites) a text file in the picture store.
        /// </summary>
        Task Write(string tenantId, string fileName, string content);

        /// <summary>
        /// Names of the folders under prefix (one per user); null when there are none.
        /// </summary>
        Task<IEnumerable<string>> ListFolders(string tenantId, string prefix);
    }
}
