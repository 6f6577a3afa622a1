/*
 * Asynchronous persona contract: fetch one persona as query criteria, list persona names under a
 * blob prefix, match criteria against objects, and delete files.
 */
using Zenlatro.Common.Entities.Query;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Core.Interfaces
{
    public interface IPersonaClient
    {
        Task<GenericPropertyQueryCriteria> GetPersona(string personaName);

        Task<List<string>> ListPersonas(string blobPrefix);

        /// <summary>
        /// Matches come back as a list of property-name-to-value dictionaries.
        /// </summary>
        Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> GetMatchedObjects(string personaName, GenericPropertyQueryCriteria queryCriteria);

        Task DeleteFile(string fileName);
    }
}
