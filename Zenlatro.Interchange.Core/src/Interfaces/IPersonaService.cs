/*
 * Declares persona management: adding, deleting, fetching, cloning, saving and listing personas,
 * plus helpers for the enabled list, a cache model string and whether creating personas is
 * allowed. All calls are synchronous, and the interface inherits IBaseService.
 */
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Entities.Persona;
using Zenlatro.Common.Entities;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IPersonaService : IBaseService
    {
        /// <summary>
        /// Add, delete and clone each receive an ITermStoreService argument; save and the getters
        /// do not.
        /// </summary>
        bool AddPersona(Persona persona, ITermStoreService termStoreService);
        bool DeletePersona(string personaName, ITermStoreService termStoreService);
        Persona GetPersona(string personaName);
        Persona ClonePersona(string originalPersonaName, string clonePersonaName, ITermStoreService termStoreService);
        List<Persona> GetPersonasList(string siteId);
        List<Persona> GetPersonasListByUserAccess(string siteId = null);
        bool SavePersona(Persona editPersona);
        List<string> GetPersonaEnabledList(string siteId = "");
        string GetPersonaModelForCache(List<Persona> personaList);
        bool AllowCreatingPersonas();
    }
}
