using Zenlatro.Interchange.Core.Entities;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Interfaces
{
    /// <summary>
    /// Contract for reading, uploading and clearing the ContentApps_SC types.
    /// </summary>
    public interface IContentAppTypeService
    {
        /// <summary>
        /// Gets the ContentApps_SC, performs an auto upload of the list,
        /// and adds updated Content Apps to the system
        /// </summary>
        /// <returns>List of ContentApps_SC</returns>
        List<ContentAppTypeResponse> GetAll();

        /// <summary>
        /// Performs a content upload
        /// </summary>
        void Save();

        /// <summary>
        /// Clears the Content Apps cache
        /// </summary>
        void Delete();
    }
}
