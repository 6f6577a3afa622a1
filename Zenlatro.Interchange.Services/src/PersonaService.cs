/*
 * Manages personas stored as items of a SharePoint list, each paired with a term in the "Persona"
 * term set. Add, save and delete write through the list service, then rebuild a JSON blob of all
 * personas and hand it to the connector service to cache. Each full read of the list also stores
 * in application state how many more personas may be created. AddPersona and AllowCreatingPersonas
 * read that stored count, which stays current because each mutation ends by reloading the list.
 * Per-user reads match each persona's semicolon-separated authorization entries against the
 * current user's groups.
 */
using Zenlatro.Common;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.Persona;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using static Zenlatro.Logging.TraceEvents;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Zenlatro.Interchange.Services
{
    public class PersonaService : BaseService, IPersonaService
    {
        public bool AddPersona(Persona persona, ITermStoreService termStoreService)
        {
            var returnVal = false;
            var sspId = Guid.Empty;
            // Check whether the count of personas reached the limit
            var personasCountExceeded = AppManager.ApplicationState.Get<int>(InterChangeKeys.GetPersonaCountKey()) > 0;
            if (!personasCountExceeded)
            {
                throw new InvalidOperationException(InterChangeKeys.PersonaLimitExceededMessage);
            }

            // Validations
            if (string.IsNullOrEmpty(persona.Name))
                throw new NullReferenceException("Persona name should not be empty.");

            // Both checks reject null as well as empty strings; a persona with no authorization
            // would never be returned by GetPersonasListByUserAccess, which skips such personas.
            if (string.IsNullOrEmpty(persona.PersonaAuthorization))
                throw new NullReferenceException("Persona authorization should not be empty.");

            var ctx = System.Web.HttpContext.Current;

            try
            {
                // GetTermSetId fills sspId through the ref argument, and AddTermToTermset needs
                // both ids to create the term.
                var termSetId = termStoreService.GetTermSetId("Persona", ref sspId);
                // Returns an empty string when a term with this name already exists, so the list
                // item then stores an empty TermId.
                var personaTerm = AddTermToTermset("Persona", persona.Name, termStoreService, sspId, termSetId);
                

                // SiteId comes from GetCurrentSiteId, the same value GetPersona filters on, so
                // GetPersona finds a persona only under the site id it was added with.
                var personaIntanceValue = new Dictionary<string, string>()
                {
                    {"PersonaName",persona.Name},
                    {"PersonaQuery",persona.Query},
                    {"PersonaQueryBinary",persona.BinaryQuery},
                    {"TermsetId",termSetId.ToString()},
                    {"TermId",personaTerm},
                    {"Description",persona.Description},
                    {"Icon",persona.Icon},
                    {"PersonaAuthorization",persona.PersonaAuthorization},
                    {"SiteId",CoreUtility.GetCurrentSiteId()}
                };

                ListServiceInstance.AddListContent(InterChangeKeys.PersonaListName, "PersonaName", persona.Name, personaIntanceValue);
                // Reloads all personas, which also recomputes the remaining count, and pushes the
                // refreshed blob to the connector cache.
                AddPersonaToConfigurationCache();
                returnVal = true;

            }
            catch (ServerUnauthorizedAccessException sex)
            {
                Log.Error(sex);
                returnVal = false;
                // The CSOM exception is logged and replaced by a plain UnauthorizedAccessException
                // that does not carry it as an inner exception.
                throw new UnauthorizedAccessException();
            }
            catch (Exception e)
            {
                Log.Error(e);
                returnVal = false;
                throw;
            }

            // Reached only after a successful write, since both catch blocks rethrow; the method
            // never returns false.
            return returnVal;
        }

        public bool DeletePersona(string personaName, ITermStoreService termStoreService)
        {
            var returnVal = false;

            var termName = "Persona";

            try
            {
                // The term delete also reloads the list and resets the remaining count, but before
                // the list item is removed, so the stored count is one lower than it should be
                // until the cache refresh two lines below recomputes it.
                DeleteTermFromTermset(termName, personaName, termStoreService);
                ListServiceInstance.DeleteListContent(InterChangeKeys.PersonaListName, "PersonaName", personaName);
                AddPersonaToConfigurationCache();
                returnVal = true;
            }
            catch (ServerUnauthorizedAccessException sex)
            {
                Log.Error(sex);
                returnVal = false;
                throw new UnauthorizedAccessException();
            }
            catch (Exception e)
            {
                Log.Error(e);
                returnVal = false;
                throw;
            }

            return returnVal;
        }

        public bool SavePersona(Persona editPersona)
        {
            var returnVal = false;

            try
            {
                // Items are matched by PersonaName alone, without SiteId, and the name, term set
                // and term columns are absent from the update map, so a save cannot rename a
                // persona or change its term.
                var keyValueConditions = new Dictionary<string, string>()
                {
                    {"PersonaName",editPersona.Name}
                };

                var instanceValuesToUpdate = new Dictionary<string, string>()
                {
                    {"PersonaQuery",editPersona.Query},
                    {"PersonaQueryBinary",editPersona.BinaryQuery},
                    {"Description",editPersona.Description},
                    {"Icon",editPersona.Icon},
                    {"PersonaAuthorization",editPersona.PersonaAuthorization}
                };

                ListServiceInstance.UpdateListContent(InterChangeKeys.PersonaListName, keyValueConditions, instanceValuesToUpdate);
                AddPersonaToConfigurationCache();
                returnVal = true;
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }

            return returnVal;
        }

        public Persona GetPersona(string personaName)
        {
            // Stays null when no item matches; if several items match, the loop leaves the last
            // one.
            Persona listMenus = null;
            try
            {
                var siteId = CoreUtility.GetCurrentSiteId();

                var fields =
                    new List<string>
                    {
                        "ID",
                        "SiteId",
                        "PersonaName",
                        "TermsetId",
                        "TermId",
                        "PersonaQuery",
                        "PersonaQueryBinary",
                        "Description",
                        "Icon",
                        "PersonaAuthorization"
                    };
                var keyValueConditions = new Dictionary<string, string>
                {
                    {"SiteId", siteId},
                    {"PersonaName", personaName}
                };
                var listItemCollection = ListServiceInstance.GetItemsFromList(InterChangeKeys.PersonaListName, keyValueConditions, fields);
                foreach (ListItem listItem in listItemCollection)
                {
                    // ID goes through its string form, so an item with no ID value makes ToString
                    // throw.
                    listMenus = new Persona()
                    {
                        Id = Convert.ToInt32((listItem["ID"]).ToString()),
                        SiteId = siteId,
                        Name = listItem["PersonaName"]?.ToString(),
                        TermSetId = listItem["TermsetId"]?.ToString(),
                        TermId = listItem["TermId"]?.ToString(),
                        Query = listItem["PersonaQuery"]?.ToString(),
                        BinaryQuery = listItem["PersonaQueryBinary"]?.ToString(),
                        Description = listItem["Description"]?.ToString(),
                        Icon = listItem["Icon"]?.ToString(),
                        PersonaAuthorization = listItem["PersonaAuthorization"]?.ToString()

                    };
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }

            return listMenus;
        }

        /// <summary>
        /// Returns the distinct personas whose authorization entries name at least one of the
        /// current user's groups; an empty siteId defaults to the site collection id.
        /// </summary>
        public List<Persona> GetPersonasListByUserAccess(string siteId = null)
        {
            List<Persona> personasList = null;
            List<Persona> returnValue = new List<Persona>();
            try
            {
                var currentUserGroups = UserServiceInstance.GetCurrentUserGroups();
                siteId = string.IsNullOrWhiteSpace(siteId) ? CoreUtility.GetSiteCollectionId() : siteId;

                var configuredPersonas = GetPersonasList(siteId);
                // Maps each authorization entry to the personas that list it, so each user group
                // needs one lookup; keys use the default case-sensitive string comparison.
                Dictionary<string, List<Persona>> personasDictionary = new Dictionary<string, List<Persona>>();

                foreach (var persona in configuredPersonas)
                {
                    if (!String.IsNullOrEmpty(persona.PersonaAuthorization))
                    {
                        var personaAuthorization = persona.PersonaAuthorization;
                        // Entries are split on ';' without trimming, so "Admins; Editors" yields
                        // the key " Editors" with a leading space, which matches no group without
                        // that space.
                        var authList = personaAuthorization.Split(';');
                        foreach (var auth in authList)
                        {
                            if (personasDictionary.ContainsKey(auth))
                            {
                                personasList = personasDictionary[auth];
                                personasList.Add(persona);
                                personasDictionary[auth] = personasList;
                            }
                            else
                            {
                                personasList = new List<Persona>() { persona };
                                personasDictionary.Add(auth, personasList);
                            }
                        }
                    }
                }

                // The variable is reused here as the accumulator for the user's matches.
                personasList = new List<Persona>();

                foreach (var group in currentUserGroups)
                {
                    if (personasDictionary.ContainsKey(group))
                    {
                        List<Persona> p = personasDictionary[group];
                        personasList.AddRange(p);
                    }
                }

                if (personasList != null && personasList.Count > 0)
                {
                    // A persona reachable through several of the user's groups is added once per
                    // group; grouping by Id keeps the first. Example: persona 4 authorized for
                    // "Admins;Editors" and a user in both groups gives two entries, reduced to
                    // one.
                    returnValue = personasList.GroupBy(x => x.Id).Select(x => x.First()).ToList();
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }

            return returnValue;

        }

        /// <summary>
        /// Loads every item of the persona list with no filter conditions; siteId is only stamped
        /// onto each result, not used to select items.
        /// </summary>
        public List<Persona> GetPersonasList(string siteId)
        {
            var personas = new List<Persona>();
            try
            {
                // PersonaQueryBinary is not requested, so BinaryQuery stays unset on these
                // personas and on the cache blob built from them.
                var fields =
                    new List<string>
                    {
                        "ID",
                        "PersonaName",
                        "TermsetId",
                        "TermId",
                        "PersonaQuery",
                        "Description",
                        "Icon",
                        "PersonaAuthorization"
                    };
                var keyValueConditions = new Dictionary<string, string>();
                var listItemCollection = ListServiceInstance.GetItemsFromList(InterChangeKeys.PersonaListName, keyValueConditions, fields);
                foreach (ListItem listItem in listItemCollection)
                {
                    Persona listPersona = new Persona()
                    {
                        Id = Convert.ToInt32((listItem["ID"]).ToString()),
                        SiteId = siteId,
                        Name = listItem["PersonaName"]?.ToString(),
                        TermSetId = listItem["TermsetId"]?.ToString(),
                        TermId = listItem["TermId"]?.ToString(),
                        Query = listItem["PersonaQuery"]?.ToString(),
                        Description = listItem["Description"]?.ToString(),
                        Icon = listItem["Icon"]?.ToString(),
                        PersonaAuthorization = listItem["PersonaAuthorization"]?.ToString()
                    };
                    personas.Add(listPersona);
                }
                // Each full load refreshes the remaining count that the add check and
                // AllowCreatingPersonas read.
                SetRemainingPersonasCount(personas.Count);

            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }

            return personas;
        }

        /// <summary>
        /// Copies the original's query, binary query, description, icon and authorization under the
        /// new name through AddPersona, so the clone gets its own term and list item and passes the
        /// same limit check.
        /// </summary>
        public Persona ClonePersona(string originalPersonaName, string clonePersonaName, ITermStoreService termStoreService)
        {
            Persona clonedPersona = null;
            // GetPersona returns null for an unknown name, and the next line then throws
            // NullReferenceException.
            var persona = GetPersona(originalPersonaName);
            persona.Name = clonePersonaName;
            AddPersona(persona, termStoreService);
            clonedPersona = GetPersona(clonePersonaName);
            GetPersonasList(CoreUtility.GetSiteCollectionId());
            return clonedPersona;
        }


        public List<string> GetPersonaEnabledList(string siteId = "")
        {
            if (string.IsNullOrEmpty(siteId))
            {
                // An empty siteId is replaced by the piped site and web id of the current site
                // before the content type lookup.
                siteId = CoreUtility.GetPipedSiteIdWebIdForCurrentSite();
            }
            var contentLists = ContentTypeServiceInstance.GetListsByContentType("ZenlatroPersona", siteId);
            // Only the "currentcontenttypelist" entry of the lookup result is returned.
            return contentLists["currentcontenttypelist"];
        }

        /// <summary>
        /// Serializes personas into a JSON array of objects with lower-case property names, the
        /// form passed to the connector cache.
        /// </summary>
        public string GetPersonaModelForCache(List<Persona> personaList)
        {
            var expandoList = new List<ExpandoObject>();
            foreach (var persona in personaList)
            {
                dynamic PersonaUiModel = new ExpandoObject();
                PersonaUiModel.id = persona.Id;
                PersonaUiModel.siteid = persona.SiteId;
                PersonaUiModel.personaName = persona.Name;
                PersonaUiModel.termsetId = persona.TermSetId;
                PersonaUiModel.termId = persona.TermId;
                PersonaUiModel.query = persona.Query;
                PersonaUiModel.binaryquery = persona.BinaryQuery;
                PersonaUiModel.description = persona.Description;
                PersonaUiModel.icon = persona.Icon;
                PersonaUiModel.authorization = persona.PersonaAuthorization;

                // A non-empty query must be a JSON array; JArray.Parse throws otherwise.
                if (!String.IsNullOrEmpty(PersonaUiModel.query))
                {
                    dynamic jsonData = JArray.Parse(PersonaUiModel.query);
                    dynamic jsonResult = new ExpandoObject();
                    // Each child overwrites Value, so only the last object survives:
                    // [{"a":1},{"b":2}] becomes {"Value":{"b":2}}. An empty array sets no Value
                    // and yields {}, and a child that is not an object fails the JObject cast.
                    foreach (JObject node in jsonData.Children())
                    {
                        jsonResult.Value = node;
                    }
                    PersonaUiModel.query = JsonConvert.SerializeObject(jsonResult);
                }
                expandoList.Add(PersonaUiModel);
            }

            return JsonConvert.SerializeObject(expandoList);
        }

        public bool AllowCreatingPersonas()
        {
            // A missing entry means no full load has run in this application state yet, so one
            // runs to compute the count.
            if (AppManager.ApplicationState.Get<object>(InterChangeKeys.GetPersonaCountKey()) == null)
            {
                GetPersonasList(CoreUtility.GetSiteCollectionId());
            }
            // True while at least one slot remains, the same test AddPersona applies.
            return AppManager.ApplicationState.Get<int>(InterChangeKeys.GetPersonaCountKey()) > 0;
        }

        private string AddTermToTermset(string termsetName, string termName, ITermStoreService termservice, Guid sspId, Guid termSetId)
        {
            var termId = "";
            try
            {
                // When the term already exists nothing is created and the empty initial termId is
                // returned.
                var exists = termservice.DoesTermExist(termsetName, termName);
                if (!exists)
                {
                    termId = termservice.AddTerm(sspId, termSetId, termName, null, termsetName).ToString();
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }

            return termId;
        }

        private string DeleteTermFromTermset(string termsetName, string termName, ITermStoreService termStoreService)
        {
            // Deletes by term set and term name, then reloads the list to reset the remaining
            // count; DeletePersona discards the returned empty string.
            termStoreService.DeleteTerm(termsetName, termName);
            GetPersonasList(CoreUtility.GetSiteCollectionId());
            return string.Empty;
        }

        // Get the count of personas you can add after getting the total persona count available for action plan
        private void SetRemainingPersonasCount(int currentPersonaCount)
        {
            // Example: a limit of 10 with 7 personas stores 3; with 12 personas it stores -2,
            // which still blocks adding.
            AppManager.ApplicationState.Put<int>(InterChangeKeys.GetPersonaCountKey(), InterChangeKeys.GetPersonaCountLimit() - currentPersonaCount);
        }

        // Add persona to cache
        private void AddPersonaToConfigurationCache()
        {
            // Runs after each add, save and delete, so the cached blob follows the list as just
            // written; the reload also resets the remaining count.
            var personaList = GetPersonasList(CoreUtility.GetSiteCollectionId());
            // The connector service is resolved from ObjectFactory on each call rather than held
            // by this service.
            var connectorService = ObjectFactory.Get<IConnectorService>();
            var personasBlob = GetPersonaModelForCache(personaList);
            connectorService.CachePersonasConfiguration(personasBlob);
        }
    }
}
