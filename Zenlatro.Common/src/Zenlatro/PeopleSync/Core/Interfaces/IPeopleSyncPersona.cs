using Zenlatro.Common.Entities.Query;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Core.Interfaces
{
    /// <summary>
    /// Maintain all the personas in tenant specific container
    /// </summary>
    public interface IPeopleSyncPersona
    {
        /// <summary>
        /// Get Request Body
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="personaName"></param>
        /// <returns></returns>
        Task<GenericPropertyQueryCriteria> GetPersona(string tenantId, string personaName);

        /// <summary>
        /// List user generated personas in tenant specific container
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="blobPrefix">Blob prefix folder examples: "peopleSyncConfig/personas/" or "peopleSyncConfig/"</param>
        /// <returns></returns>
        Task<Dictionary<string, DateTime>> ListPersonas(string tenantId, string blobPrefix);

        /// <summary>
        /// Delete file
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        Task DeleteFile(string tenantId, string fileName);

        /// <summary>
        /// Write Text
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="fileName"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        Task WriteText(string tenantId, string fileName, string content);

        /// <summary>
        /// Read Text
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        Task<string> ReadText(string tenantId, string fileName);

        /// <summary>
        /// The user's rows that match the persona (a PersonaInfo: name, site, query and selected
        /// columns); an empty list when the user is not in it.
        /// </summary>
        Task<List<Dictionary<string, object>>> GetPersonaEntity(string tenantId, object persona, string userId);
    }
}
