/*
 * Declares SharePoint taxonomy access over the client taxonomy library. It reads keyword and
 * site-collection term sets, maps term ids to WSS ids, and saves enterprise keywords. It finds,
 * adds and deletes terms, fetches labels, terms and global term set lists, and rewrites an
 * XmlDocument with term set ids. It also updates required list-item fields from a JObject. All
 * calls are synchronous.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Taxonomy;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json.Linq;
using System.Xml;
using Zenlatro.Common.Entities;


namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface ITermStoreService : IBaseService
    {
        MappingTermSet GetKeywordsTermSet(Guid storeId);

        MappingTermSet GetSiteCollectionTermStoreTermSet(Guid storeId, Guid termId, string anchorId = null);

        int GetWssIdForTermId(Guid termId);

        MappingTaxonomyItem SaveEnterpriseKeyword(string keyword);

        /// <summary>
        /// SspId is passed by ref, so the call can hand a store id back to the caller alongside the
        /// returned term set id.
        /// </summary>
        Guid GetTermSetId(string termSet, ref Guid SspId);

        bool DoesTermExist(string termSet, string termName);

        bool DeleteTerm(string termSet, string termName);

        Guid AddTerm(Guid sspId, Guid termSetId, string termName, string parentTermId = null, string termSetName = "");

        Dictionary<string, Guid> GetTermIds(List<string> termsToFind, Guid termSetId, Guid SspId, string globalGroupName = "");

        string GetLanguageSpecificTermLabel(string storeId, string termsetId, string termId);

        JObject UpdateRequiredFields(string listName, int itemId, JArray requiredFieldList, JObject requiredFieldValues, bool useRootWeb = false);

        Dictionary<string, object> GetTermsFromTermSet(Guid termSetId);

        void AddTermSets(string termsetData = "");

        XmlDocument SetTermSetId(XmlDocument doc);

        Dictionary<string, string> GetGlobalTermSetList();
    }


}
