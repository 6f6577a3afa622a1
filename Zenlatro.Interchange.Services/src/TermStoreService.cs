/*
 * Reads and changes SharePoint managed metadata through the client object model. Most public
 * methods open a context from GetClientContext, do their queries or hand off to an overload that
 * takes a context, and dispose it at the end. Term set lookups use the term store only when
 * exactly one exists, then pick a group through GetTermGroup (the group named by the resolved
 * central site URL for global sets on central or delivery sites, otherwise the site collection
 * group), then match the term set by exact name. Term sets can be built from XML parsed into
 * TaxonomyTree trees, and are created only when no set of that name exists. AddTerm and DeleteTerm
 * retry on a background central-site context when access is denied for a global term set, while
 * term-to-item ids and the language map are cached between calls.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using RestSharp;
using Zenlatro.Logging;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Core.Taxonomy;

namespace Zenlatro.Interchange.Services
{
    public partial class TermStoreService:BaseService,ITermStoreService
    {
        /// <summary>
        /// Maps a term id to the item ID of its row in TaxonomyHiddenList. GetWssIdForTermId fills
        /// it on first use and keeps it for the life of this instance, so rows added to the hidden
        /// list later are not seen while the map holds any entries.
        /// </summary>
        private Dictionary<Guid, Int32> _wssIds;
        /// <summary>
        /// Folder name under SiteDefinitions; GetTermSets uses it to build the path of
        /// Taxonomy\terms.xml when no XML string is passed.
        /// </summary>
        public string AssetDirectory { get; set; }
        /// <summary>
        /// Set by AddTermSetList only when it creates a term set named "category" in any casing; if
        /// that set already exists the property keeps its previous value.
        /// </summary>
        public Guid CategoryTermSetId{ get; set; }

        /// <summary>
        /// Wraps the overload that takes a context in a context that is disposed as soon as that
        /// overload returns.
        /// </summary>
        public MappingTermSet GetSiteCollectionTermStoreTermSet(Guid storeId, Guid groupId, string anchorId = null)
        {
            using (ClientContext context = GetClientContext())
            {
                return GetSiteCollectionTermStoreTermSet(storeId, groupId, context, anchorId);
            }
        }

        /// <summary>
        /// Same pattern as above: one context per call, disposed after the keyword term set is
        /// read.
        /// </summary>
        public MappingTermSet GetKeywordsTermSet(Guid storeId)
        {
            using (ClientContext context = GetClientContext())
            {
                return GetKeywordsTermSet(storeId, context);
            }
        }

        /// <summary>
        /// Returns -1 when the term has no row in TaxonomyHiddenList or its row ID is 0; the
        /// private overload holds the caching logic.
        /// </summary>
        public int GetWssIdForTermId(Guid termId)
        {
            using (ClientContext context = GetClientContext())
            {
                return GetWssIdForTermId(termId, context);
            }
        }
        /// <summary>
        /// Finds an enterprise keyword by exact name in the default keywords term store, or creates
        /// it when absent, and returns its Name and Id. Finding it costs one round trip; creating
        /// it costs a second.
        /// </summary>
        public MappingTaxonomyItem SaveEnterpriseKeyword(string keyword)
        {
            MappingTaxonomyItem mappingTerm = new MappingTaxonomyItem();
            using (ClientContext context = GetClientContext())
            {
                var session = TaxonomySession.GetTaxonomySession(context);
                var termStore = session.GetDefaultKeywordsTermStore();
                // The store load and the filtered keyword query are sent together by the
                // ExecuteQuery below; DefaultLanguage can only be read after that call.
                context.Load(termStore);
                var keywordsTerms = termStore.KeywordsTermSet.GetAllTerms();
                var terms = context.LoadQuery(keywordsTerms.Where(k => k.Name == keyword));
                context.ExecuteQuery("TermStoreService.SaveEnterpriseKeyword");
                
                int defaultLanguage = termStore.DefaultLanguage;
                // If several keywords share the name, the first one returned is used and no new
                // term is created.
                Term newTerm = terms.FirstOrDefault();
                if (newTerm != null)
                {
                    mappingTerm.Name = newTerm.Name;
                    mappingTerm.Id = newTerm.Id;
                }
                else
                {
                    // A new keyword is created in the store's default language with a fresh id;
                    // the following ExecuteQuery commits it and loads the Name and Id copied into
                    // the result.
                    newTerm = termStore.KeywordsTermSet.CreateTerm(keyword, defaultLanguage, Guid.NewGuid());
                    context.Load(newTerm);
                    context.ExecuteQuery("TermStoreService.SaveEnterpriseKeyword(2)");
                    mappingTerm.Name = newTerm.Name;
                    mappingTerm.Id = newTerm.Id;
                    // The key is built from the term store id plus "DefaultKeywordsTermSet";
                    // removing it drops any cached copy of the keyword set now that a term was
                    // added. The key is not touched when an existing keyword was found.
                    var cacheKey = AppCachingKeys.GetWithSiteId(termStore.Id, "DefaultKeywordsTermSet");
                    AppManager.Caching.Remove(cacheKey);
                }
            }
            return mappingTerm;
        }

        /// <summary>
        /// Sets each field in requiredFieldList on one list item. Each entry needs
        /// fieldInternalName and fieldTypeDisplayName, and managed metadata entries also need
        /// AllowMultipleValues. requiredFieldValues is keyed by internal name, and a single-value
        /// taxonomy field also needs a "&lt;name&gt;_TermGuid" key. Example: entry
        /// {fieldInternalName:"Dept", fieldTypeDisplayName:"Managed Metadata",
        /// AllowMultipleValues:"false"} with values {"Dept":"Sales","Dept_TermGuid":"&lt;guid&gt;"}
        /// sets the term by that guid alone. The returned JObject is always the empty one created
        /// below.
        /// </summary>
        public JObject UpdateRequiredFields(string listName, int itemId,JArray requiredFieldList, JObject requiredFieldValues ,bool useRootWeb=false)
        {
            try
            {
                JObject returnValue = new JObject();
                using (ClientContext context = GetClientContext())
                {
                    
                    // With useRootWeb the list is looked up on the root web; otherwise GetWeb
                    // chooses the web from the list name.
                    Web currentWeb = useRootWeb ? GetRootWeb(context) :  GetWeb(context,listName);
                    List list = currentWeb.Lists.GetByTitle(listName);
                    var item = list.GetItemById(itemId);
                    context.Load(item);
                    // The item is loaded once before the loop; every field change below is applied
                    // to this same loaded item.
                    context.ExecuteQuery("TermStoreService.UpdateRequiredFields(1)");

                    foreach (JToken field in requiredFieldList)
                    {
                        Field metaDataField = list.Fields.GetByInternalNameOrTitle((string)field["fieldInternalName"]);
                        string fieldType = field["fieldTypeDisplayName"].ToString();
                        // If requiredFieldValues has no key for this field, the indexer gives null
                        // and ToString throws. The loop then stops, and fields already saved in
                        // earlier passes stay saved.
                        string value = requiredFieldValues[field["fieldInternalName"].ToString()].ToString();
                        // Fields other than managed metadata take the raw string through
                        // ValidateSetValue.
                        if (fieldType != "Managed Metadata")
                        {
                            metaDataField.ValidateSetValue(item, value);
                            context.Load(metaDataField);
                        }
                        if (fieldType == "Managed Metadata")
                        {
                            TaxonomyField taxField = context.CastTo<TaxonomyField>(metaDataField);
                            var oAssociatedTaxonomy = field["oAssociatedTaxonomy"].ToString();
                            var termSetId = field["termSetId"].ToString();
                            // AllowMultipleValues must be text that bool.Parse accepts, such as
                            // "True" or "false"; other text throws FormatException.
                            if (bool.Parse(field["AllowMultipleValues"].ToString()))
                            {


                                // For multi-value fields the whole value string is handed to
                                // TaxonomyFieldValueCollection as its string form, so it must
                                // already be in that collection's text format.
                                TaxonomyFieldValueCollection taxonomyValues = new TaxonomyFieldValueCollection(context, value, metaDataField);
                                taxField.SetFieldValueByValueCollection(item, taxonomyValues);
                            }
                            else
                            {

                                Guid termGuid = Guid.Empty;
                                // Single-value fields are set only from the "<name>_TermGuid"
                                // companion value. The label in value is used only in the log
                                // message. When the guid is missing or unparsable, an error is
                                // logged, the field is left as is, and the item is still updated.
                                if (Guid.TryParse(requiredFieldValues[field["fieldInternalName"]?.ToString() + "_TermGuid"]?.ToString(), out termGuid))
                                {
                                    TaxonomyFieldValue taxonomyValue = new TaxonomyFieldValue()
                                    {
                                        TermGuid = termGuid.ToString()
                                    };
                                    taxField.SetFieldValueByValue(item, taxonomyValue);
                                }
                                else
                                {
                                    TraceEvents.Log.Error("Term Guid not found for: " + value);
                                }
                            }
                        }
                        // Update and ExecuteQuery run inside the loop, so each field is its own
                        // round trip and is committed on its own; a failure on a later field does
                        // not undo earlier ones.
                        item.Update();
                        context.ExecuteQuery("TermStoreService.UpdateRequiredFields(3)");
                    }

                }



                return returnValue;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds term set trees from termsetData, or from terms.xml when it is empty, and creates
        /// the missing sets. Any exception, including an XML parse error, is logged and not
        /// rethrown, so callers get no signal of failure.
        /// </summary>
        public void AddTermSets(string termsetData = "")
        {
            try
            {
                // Parsing happens before a context is opened, so bad XML fails without any server
                // call.
                var termSetList = GetTermSets(termsetData);
                using (ClientContext context = GetClientContext())
                {
                    AddTermSetList(context, termSetList);

                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }

           
        }
        /// <summary>
        /// For each FieldRefs child that has a TermSet attribute, rewrites the SspId and TermSetId
        /// values found under ArrayOfProperty/Property of its child nodes. SspId becomes the id of
        /// the single term store, and TermSetId becomes the id of the term set named by the
        /// attribute. The same document is returned on success and on error; after an error it
        /// keeps whatever changes were made before the failure.
        /// </summary>
        public XmlDocument SetTermSetId(XmlDocument doc)
        {
            try
            {
                // get the FieldRefs nodes under the ContentTypes
                XmlNodeList nodeList = doc.SelectNodes("//ContentType/FieldRefs");

                foreach (XmlNode fieldRefsNode in nodeList)
                {
                    // Update attributes based on the provisioning XML
                    foreach (XmlNode subNode in fieldRefsNode.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                    {
                        string fieldref = subNode.OuterXml;
                        //check if it has termset id attribute
                        if (subNode.Attributes["TermSet"] != null)
                        {
                            var termSet = subNode.Attributes["TermSet"].Value;
                            foreach (XmlNode subsubNode in subNode.Cast<XmlNode>().Where(subsubNode => subsubNode.Attributes != null))
                            {
                                XmlNodeList properties = subsubNode.SelectNodes("ArrayOfProperty/Property");
                                // termSetId is reset for each child node, so a TermSetId property
                                // gets the id found from an SspId property earlier in the same
                                // list. If TermSetId comes first, it gets the default Guid.
                                Guid termSetId = new Guid();
                                if (properties.Count > 0)
                                {
                                    foreach (XmlNode property in properties.Cast<XmlNode>().Where(property => property.ChildNodes != null))
                                    {
                                        // A property's name is the text of its first child,
                                        // compared after ToLower; its value is the text node
                                        // inside its last child, which is overwritten in place.
                                        if (property != null && 
                                            property.FirstChild != null && 
                                            !string.IsNullOrEmpty(property.FirstChild.InnerText) && 
                                            string.Equals(property.FirstChild.InnerText.ToLower(), "sspid"))
                                        {
                                            // The existing SspId text must parse as a Guid;
                                            // otherwise the exception reaches the outer catch, is
                                            // logged, and the partly updated document is returned.
                                            Guid sspId = new Guid(property.LastChild.InnerText);
                                            // GetTermSetId opens its own context on each call and
                                            // writes the actual term store id back through the ref
                                            // argument. That id replaces the SspId text on the
                                            // next line.
                                            termSetId = GetTermSetId(termSet, ref sspId);
                                            ((XmlText)property.LastChild.FirstChild).Value = sspId.ToString();
                                        }
                                        else if (property != null && 
                                            property.FirstChild != null && 
                                            !string.IsNullOrEmpty(property.FirstChild.InnerText) && 
                                            string.Equals(property.FirstChild.InnerText.ToLower(), "termsetid"))
                                        {
                                            ((XmlText)property.LastChild.FirstChild).Value = termSetId.ToString();
                                            // After TermSetId is written, no further properties in
                                            // this list are visited.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return doc;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
                return doc;
            }
        }
        /// <summary>
        /// Returns the id of the term set named termSet in the group GetTermGroup chooses, and
        /// writes that store's id into SspId. When there is not exactly one term store, SspId is
        /// left unchanged and Guid.Empty is returned; a set name that matches nothing, using exact
        /// case-sensitive comparison, also gives Guid.Empty.
        /// </summary>
        public Guid GetTermSetId(string termSet, ref Guid SspId)
        {
            Guid termSetId = Guid.Empty;
            using (ClientContext context = this.GetClientContext())
            {
                var taxSession = Microsoft.SharePoint.Client.Taxonomy.TaxonomySession.GetTaxonomySession(context);
                var stores = taxSession.TermStores;
                context.Load(stores);
                context.ExecuteQuery("TermStoreService.GetTermSetId");
                TermStore termStore = null;
                // The term store is used only when exactly one is returned; with zero or several,
                // no term store is chosen and nothing more is queried.
                if (stores.Count == 1)
                {
                    termStore = stores[0];
                }
                TermGroup termGroup = null;
                if (termStore != null)
                {
                    termGroup = GetTermGroup(context, termStore, termSet);
                    context.Load(termStore);

                    context.Load(termGroup.TermSets);
                    context.ExecuteQuery();
                    SspId = termStore.Id;
                    var termSetObj = termGroup.TermSets.FirstOrDefault(e => e.Name.Equals(termSet));
                    if (termSetObj != null)
                    {
                        termSetId = termSetObj.Id;
                    }
                }
            }
            return termSetId;
        }
        /// <summary>
        /// First tries the overload with a null context. Only ServerUnauthorizedAccessException
        /// leads to the central-site retry; other exceptions propagate unchanged. termSetName is
        /// used only to decide whether that retry applies.
        /// </summary>
        public Guid AddTerm(Guid sspId, Guid termSetId, string termName, string parentTermId = null, string termSetName = "")
        {
            try
            {
                return AddTerm(sspId, termSetId, termName, parentTermId, (ClientContext)null);
            }
            catch (ServerUnauthorizedAccessException serverUnauthorizedAccessException)
            {
                TraceEvents.Log.Error(serverUnauthorizedAccessException);
                //If Termset is to be created in the central site and Termset need to be Global then,
                //for managed path web applications, Application Id needs to be added to following url to be able to modify terms in the central site 
                //https://CENTRALSITE/_layouts/15/TermStoreManager.aspx?IsDlg=1
                //More details - https://docs.microsoft.com/en-us/sharepoint/governance/technical-checks-for-terms-sets-used-for-managed-metadata
                if (CoreUtility.IsCentralSite() && CheckIfGlobalTermObject(termSetName))
                {
                    // The background context targets the central site URL resolved from the root
                    // site URL, the same URL GetTermGroup uses as the global group name. A null
                    // context means no usable token, which is reported as
                    // UnauthorizedAccessException.
                    var centralSiteContext = GetBackgroundClientContext(ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl()));
                    if (centralSiteContext == null)
                    {
                        throw new UnauthorizedAccessException("Access denied. Please contact site collection administrator to re-acquire the OAuth token.");
                    }

                    return AddTerm(sspId, termSetId, termName, parentTermId, centralSiteContext);
                }
                // The bare throw keeps the original exception and its stack trace.
                throw;
            }

        }

        /// <summary>
        /// Same access-denied fallback as AddTerm, but termSet serves both to find the term and to
        /// decide whether the set is global. The central-site context is disposed by the private
        /// overload.
        /// </summary>
        public bool DeleteTerm(string termSet, string termName)
        {
            try
            {
                return DeleteTerm(termSet, termName, null);
            }
            catch (ServerUnauthorizedAccessException serverUnauthorizedAccessException)
            {
                TraceEvents.Log.Error(serverUnauthorizedAccessException);
                //If Termset is to be created in the central site and Termset need to be Global then,
                //for managed path web applications, Application Id needs to be added to following url to be able to modify terms in the central site 
                //https://CENTRALSITE/_layouts/15/TermStoreManager.aspx?IsDlg=1
                //More details - https://docs.microsoft.com/en-us/sharepoint/governance/technical-checks-for-terms-sets-used-for-managed-metadata
                if (CoreUtility.IsCentralSite() && CheckIfGlobalTermObject(termSet))
                {
                    var centralSiteContext = GetBackgroundClientContext(ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl()));
                    if (centralSiteContext == null)
                    {
                        throw new UnauthorizedAccessException("Access denied. Please contact site collection administrator to re-acquire the OAuth token.");
                    }

                    return DeleteTerm(termSet, termName, centralSiteContext);
                }
                throw;
            }
        }
        /// <summary>
        /// Returns true only when the term set is found and some term in it has exactly termName,
        /// at any depth since GetAllTerms is used. A missing term is logged and gives false. Errors
        /// while looking up the term set are logged and rethrown.
        /// </summary>
        public bool DoesTermExist(string termSet, string termName)
        {
            bool retValue = false;
            using (ClientContext context = this.GetClientContext())
            {
                try
                {
                    TermSet termSetObj = GetTermSetFromName(termSet, context);
                    if (termSetObj != null)
                    {

                        TermCollection terms = termSetObj.GetAllTerms();
                        context.Load(terms);
                        context.ExecuteQuery("TermStoreService.DoesTermExist");

                        try
                        {
                            // First throws InvalidOperationException when nothing matches; the
                            // inner catch turns that into a logged false instead of an exception.
                            Term trm = terms.First(t => t.Name.Equals(termName));
                            retValue = true;
                        }
                        catch (Exception ex)
                        {
                            TraceEvents.Log.Error(ex.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error(ex.ToString());
                    throw;
                }
            }
            return retValue;
        }
        /// <summary>
        /// Maps term names to ids within one term set. On central or delivery sites with a
        /// globalGroupName, the set is looked up in that named group; otherwise it is looked up in
        /// the site collection group, which GetSiteCollectionGroup creates when missing. Names that
        /// match no term are left out. When two terms share a name the first wins, and repeating a
        /// name in termsToFind makes Add throw ArgumentException.
        /// </summary>
        public Dictionary<string, Guid> GetTermIds(List<string> termsToFind, Guid termSetId, Guid SspId, string globalGroupName = "")
        {

            Dictionary<string, Guid> terms = new Dictionary<string, Guid>();
            using (ClientContext context = this.GetClientContext())
            {
                var taxSession = Microsoft.SharePoint.Client.Taxonomy.TaxonomySession.GetTaxonomySession(context);
                var termStore = taxSession.TermStores.GetById(SspId);
                context.Load(termStore);
                context.ExecuteQuery("TermStoreService.GetTermIds");

                TermGroup termGroup = null;
                if (termStore != null)
                {
                    if ((CoreUtility.IsCentralSite() || CoreUtility.IsDeliverySite()) && !string.IsNullOrEmpty(globalGroupName))
                    {
                        termGroup = termStore.Groups.GetByName(globalGroupName);
                    }
                    else
                    {
                        termGroup = termStore.GetSiteCollectionGroup(context.Site, true);
                    }
                    var termSet = termGroup.TermSets.GetById(termSetId);
                    var termCollection = termSet.GetAllTerms();
                    context.Load(termSet);
                    context.Load(termCollection);
                    // The term set and all of its terms at every depth are loaded in one round
                    // trip, and the name matching below runs locally.
                    context.ExecuteQuery("TermStoreService.GetTermIds(2)");

                    foreach (string term in termsToFind)
                    {
                        var trm = termCollection.FirstOrDefault(x => x.Name.Equals(term));
                        if (trm != null)
                        {
                            terms.Add(trm.Name, trm.Id);
                        }
                    }

                }

            }
            return terms;
        }
        
        /// <summary>
        /// Returns term set name to id text for every set in the group named by the resolved
        /// central site URL. The result is empty on legacy sites and when there is not exactly one
        /// term store. Any error is logged and wrapped in a new Exception with the original as
        /// inner exception; two sets with the same name would also end up there through Add.
        /// </summary>
        public Dictionary<string, string> GetGlobalTermSetList()
        {
            var returnValue = new Dictionary<string, string>();
            try
            {               
                if (!CoreUtility.IsLegacySite())
                {
                    using (ClientContext context = this.GetClientContext())
                    {
                        var taxSession = TaxonomySession.GetTaxonomySession(context);
                        var stores = taxSession.TermStores;
                        context.Load(stores);
                        context.ExecuteQuery("TermStoreService.GetGlobalTermSetList");

                        TermStore termStore = null;
                        if (stores.Count == 1)
                        {
                            termStore = stores[0];
                        }

                        TermGroup termGroup = null;
                        if (termStore != null)
                        {
                            var rootSiteCollUrl = ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl());
                            
                            TraceEvents.Log.Debug("TermStoreService.GetGlobalTermSetList : CentralSiteUrl " + rootSiteCollUrl);

                            // Global term sets are expected in a group whose name is the central
                            // site URL itself, as in GetTermGroup.
                            termGroup = termStore.Groups.GetByName(rootSiteCollUrl);                            
                            
                            context.Load(termStore);
                            context.Load(termGroup.TermSets);
                            context.ExecuteQuery();

                            foreach (TermSet termSetObj in termGroup.TermSets)
                            {

                                returnValue.Add(termSetObj.Name, termSetObj.Id.ToString());
                                TraceEvents.Log.Debug($"TermStoreService.GetGlobalTermSetList : TersetName => {termSetObj.Name} , TersetId => {termSetObj.Id}");
                            }
                            
                        }
                    }
                }                

                TraceEvents.Log.Debug($"TermStoreService.GetGlobalTermSetList : Global TermSet List Count - {returnValue.Count()}");
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error($"TermStoreService.GetGlobalTermSetList: {e}");
                throw new Exception("Error retrieving global term set.", e);
            }

            return returnValue;
        }

        /// <summary>
        /// Same as the string overload but takes trees that are already built; errors are likewise
        /// logged and not rethrown.
        /// </summary>
        public void AddTermSets(List<TaxonomyTree> termSetList)
        {
            try
            {
                using (ClientContext context = GetClientContext())
                {
                    AddTermSetList(context, termSetList);
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }


        }
        /// <summary>
        /// Parses term set XML into trees at most three levels deep: term set, term, and child
        /// term. Deeper terms are ignored. Two layouts are accepted: plain
        /// termsets/termset/terms/term, or the provisioning-template layout with the pnp prefix.
        /// The layout is chosen by whether the text contains "pnp:TermSets". Each element's name
        /// comes from a "name" attribute, falling back to "Name".
        /// </summary>
        private List<TaxonomyTree> GetTermSets(string termsetData = "")
        {
            string termsetFilePath = AppManager.HttpUtility.ApplicationBaseDirectory + "SiteDefinitions\\" + AssetDirectory + "\\Taxonomy\\terms.xml";
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading the document does not fetch external DTDs or entities.
            doc.XmlResolver = null;
            // A non-empty termsetData wins; otherwise the file at
            // ApplicationBaseDirectory\SiteDefinitions\<AssetDirectory>\Taxonomy\terms.xml is
            // read, and a missing file throws.
            var content = !string.IsNullOrEmpty(termsetData) ? termsetData : System.IO.File.ReadAllText(termsetFilePath);
            doc.LoadXml(content);
			string firstDomNode = "termsets";
            string secondDomNode = "/termsets/termset";
            string thirdDomNode = "terms/term";
            bool isProvisioningTemplateSchema = content.Contains("pnp:TermSets");
			System.Xml.XmlNamespaceManager namespaceManager = new System.Xml.XmlNamespaceManager(doc.NameTable);
			if (isProvisioningTemplateSchema) 
			{
				namespaceManager.AddNamespace("pnp", "http://schemas.dev.office.com/PnP/2018/05/ProvisioningSchema");
				firstDomNode = "pnp:TermSets";
                secondDomNode = "/pnp:TermSets/pnp:TermSet";
                thirdDomNode = "pnp:Terms/pnp:Term";
			}

            XmlNodeList termset = doc.GetElementsByTagName(firstDomNode);
            // Prefixed XPath needs the namespace manager; in both layouts the term set query is
            // absolute from the document root.
            XmlNodeList termsets = isProvisioningTemplateSchema ? doc.SelectNodes(secondDomNode, namespaceManager) : doc.SelectNodes(secondDomNode);
            List<TaxonomyTree> newMapping = new List<TaxonomyTree>();
            foreach (XmlNode term in termsets)
            {
                string termsetNameOfTerm = term.Attributes["name"] != null ? term.Attributes["name"].Value : term.Attributes["Name"]?.Value;
                TaxonomyTree mapping = new TaxonomyTree { TermName = termsetNameOfTerm, TermSets = new List<TaxonomyTree>() };
                XmlNodeList terms = isProvisioningTemplateSchema ? term.SelectNodes(thirdDomNode, namespaceManager) : term.SelectNodes(thirdDomNode);
                foreach (XmlNode childterm in terms)
                {
                    string termName = childterm.Attributes["name"] != null ? childterm.Attributes["name"].Value : childterm.Attributes["Name"]?.Value;
                    // enableTagging defaults to true when the attribute is missing; when present
                    // it must be text Convert.ToBoolean accepts. Only second-level terms carry
                    // this flag.
                    TaxonomyTree taxonomyChildTerm = new TaxonomyTree { TermName = termName, EnableTagging = childterm.Attributes["enableTagging"] == null || Convert.ToBoolean(childterm.Attributes["enableTagging"].Value) };
                    // HasChildNodes is also true for whitespace or non-term children, in which
                    // case TermSets becomes an empty list rather than staying null.
                    if (childterm.HasChildNodes)
                    {

                        taxonomyChildTerm.TermSets = new List<TaxonomyTree>();
                        // The same relative query finds nested terms under this term; third-level
                        // entries get only a name.
                        XmlNodeList childsubTerms = isProvisioningTemplateSchema ? childterm.SelectNodes(thirdDomNode, namespaceManager) : childterm.SelectNodes(thirdDomNode);
                        foreach (XmlNode childsubterm in childsubTerms)
                        {
                            string termNameOfTerm = childsubterm.Attributes["name"] != null ? childsubterm.Attributes["name"].Value : childsubterm.Attributes["Name"]?.Value;
                            TaxonomyTree taxonomyTerm = new TaxonomyTree { TermName = termNameOfTerm };
                            taxonomyChildTerm.TermSets.Add(taxonomyTerm);
                        }
                    }

                    mapping.TermSets.Add(taxonomyChildTerm);

                }

                newMapping.Add(mapping);
            }
            return newMapping;
        }
        /// <summary>
        /// Loads the default site collection term store and its site collection group, creating the
        /// group if missing. A term set is created only when none with exactly the same name
        /// exists; existing sets are left untouched, with no merging of terms. Each new set and all
        /// of its terms are sent in the single ExecuteQuery at the end of that set's iteration.
        /// </summary>
        private Dictionary<string, Guid> AddTermSetList(ClientContext ctx, List<TaxonomyTree> termSetList)
        {
            Dictionary<string, Guid> results = new Dictionary<string, Guid>();

            Web web = GetWeb(ctx);
            ctx.Load(web);
            ctx.ExecuteQuery("TermStoreService.AddTermSetList");

            //get termsets to be added to term store
            TaxonomySession session = TaxonomySession.GetTaxonomySession(ctx);

            TermGroup group = null;
            TermStore termStore = null;
            termStore = session.GetDefaultSiteCollectionTermStore();
            ctx.Load(termStore);
            ctx.ExecuteQuery(string.Empty);
            group = termStore.GetSiteCollectionGroup(ctx.Site, true);
            
            ctx.Load(group);
            ctx.Load(group.TermSets);
            ctx.ExecuteQuery("TermStoreService.AddTermSetList(2)");

            TermSet set;
            
            foreach (TaxonomyTree termSetTerm in termSetList)
            {
                string termSetName = termSetTerm.TermName;
                // This matches against the set list loaded once above, with exact case-sensitive
                // names.
                set = group.TermSets.FirstOrDefault(e => e.Name.Equals(termSetName));
                if (set == null)
                {
                    Guid termSetId = Guid.NewGuid();
                    //Add termset if not exist
                    set = group.CreateTermSet(termSetName, termSetId, 1033);
                    if (string.Equals(termSetName, "category", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                       CategoryTermSetId = termSetId;
                    }
                    //Add child terms for each of the termset
                    foreach (TaxonomyTree taxonomyTree in termSetTerm.TermSets)
                    {
                        // Second-level terms take IsAvailableForTagging from the tree; their child
                        // terms keep the server default.
                        Term term = set.CreateTerm(taxonomyTree.TermName, 1033, Guid.NewGuid());
                        term.IsAvailableForTagging = taxonomyTree.EnableTagging;
                        if (taxonomyTree.TermSets != null && taxonomyTree.TermSets.Count() > 0)
                        {
                            foreach (TaxonomyTree taxonomychildTerm in taxonomyTree.TermSets)
                            {
                                term.CreateTerm(taxonomychildTerm.TermName, 1033, Guid.NewGuid());
                            }
                        }
                    }
                }
                // Runs once per tree even when the set already existed and nothing was queued.
                ctx.ExecuteQuery("TermStoreService.AddTermSetList(3)");
            }
            return results;
        }
        /// <summary>
        /// Uses the given context or opens one, and the using block disposes either one, including
        /// the central-site context passed in by the public overload. The first term anywhere in
        /// the set with exactly termName is deleted. Returns false when the term set is not found.
        /// Errors are logged and rethrown.
        /// </summary>
        private bool DeleteTerm(string termSet, string termName, ClientContext context)
        {

            bool retValue = false;
            using (ClientContext ctx = context == null ? GetClientContext() : context)
            {
                try
                {
                    TermSet termSetObj = GetTermSetFromName(termSet, ctx);
                    if (termSetObj != null)
                    {

                        TermCollection terms = termSetObj.GetAllTerms();
                        ctx.Load(terms);
                        ctx.ExecuteQuery("TermStoreService.DeleteTerm");
                        
                        Term term = terms.FirstOrDefault(t => t.Name.Equals(termName));
                        term.DeleteObject();
                        ctx.ExecuteQuery("TermStoreService.DeleteTerm(2)");
                        retValue = true;
                    }
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error(ex.ToString());
                    throw;
                }
            }
            return retValue;
        }
        /// <summary>
        /// Returns the term set with exactly this name from the group GetTermGroup picks, or null
        /// when there is not exactly one term store or nothing matches. The site-collection branch
        /// of GetTermGroup can create that group. The call takes two round trips.
        /// </summary>
        public TermSet GetTermSetFromName(string termSet, ClientContext ctx)
        {
            TermSet termSetObj = null;
            var taxSession = Microsoft.SharePoint.Client.Taxonomy.TaxonomySession.GetTaxonomySession(ctx);
            var stores = taxSession.TermStores;
            ctx.Load(stores);
            ctx.ExecuteQuery("TermStoreService.GetTermSetFromName");
           
            TermStore termStore = null;
            if (stores.Count == 1)
            {
                termStore = stores[0];
            }
          
            TermGroup termGroup = null;
            if (termStore != null)
            {
                termGroup = GetTermGroup(ctx, termStore, termSet);
                ctx.Load(termStore);
                ctx.Load(termGroup.TermSets);
                ctx.ExecuteQuery("TermStoreService.GetTermSetFromName(2)");
                try
                {
                    termSetObj = termGroup.TermSets.FirstOrDefault(e => e.Name.Equals(termSet));
                    return termSetObj;
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error(ex.ToString());
                    throw;
                }
            }
            return null;
        }
        /// <summary>
        /// Only builds the group reference; callers load it. Central and delivery sites use the
        /// group named by the resolved central site URL when the set is global, and any other case
        /// uses the site collection group, with the true argument creating it if missing.
        /// </summary>
        private TermGroup GetTermGroup(ClientContext ctx, TermStore termStore, string termSet)
        {

            TermGroup termGroup = null;
            if ((CoreUtility.IsCentralSite() || CoreUtility.IsDeliverySite()) && CheckIfGlobalTermObject(termSet))
            {
                string rootSiteCollUrl = ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl());
                termGroup = termStore.Groups.GetByName(rootSiteCollUrl);
            }
            else
            {
                termGroup = termStore.GetSiteCollectionGroup(ctx.Site, true);
            }
            return termGroup;
        }
        /// <summary>
        /// Fills _wssIds from every item in TaxonomyHiddenList of ctx.Web, using a CamlQuery with
        /// no filter. Each item maps its IdForTerm to its ID; the first entry wins on duplicates,
        /// and an ID of 0 is stored as -1. Example: a row with IdForTerm X and ID 7 makes a lookup
        /// of X return 7, and an unknown id returns -1. The map refills when it is null or empty,
        /// so an empty hidden list is queried again on every call.
        /// </summary>
        private int GetWssIdForTermId(Guid termId, ClientContext ctx)
        {
            int returnValue = -1;
            if (_wssIds == null || _wssIds.Count == 0)
            {
                _wssIds = new Dictionary<Guid, Int32>();
                List list = ctx.Web.Lists.GetByTitle("TaxonomyHiddenList");
                CamlQuery spQuery = new CamlQuery();

                ListItemCollection items = list.GetItems(spQuery);
                ctx.Load(items);
                ctx.ExecuteQuery("TermStoreService.GetWssIdForTermId");
                if (items != null && items.Count > 0)
                {
                    foreach (ListItem item in items)
                    {
                        // IdForTerm must parse as a Guid. On failure the exception escapes, but
                        // _wssIds already holds the rows added so far and is not refilled on later
                        // calls.
                        Guid trmId = Guid.Parse(item["IdForTerm"].ToString());
                        int wssId = Convert.ToInt32(item["ID"]);
                        if (wssId == 0) wssId = -1;
                        if (!_wssIds.ContainsKey(trmId))
                        {
                            _wssIds.Add(trmId, wssId);
                        }
                    }
                }
            }
            if (_wssIds.ContainsKey(termId))
            {
                returnValue = _wssIds[termId];
            }
            return returnValue;
        }
        /// <summary>
        /// Reads an app-relative file through HttpContext.Current, so it needs a current web
        /// request. A missing file gives an empty string.
        /// </summary>
        private string GetLanguageMap(string path)
        {

            if (System.IO.File.Exists(HttpContext.Current.Server.MapPath(path)))
            {
                return System.IO.File.ReadAllText(HttpContext.Current.Server.MapPath(path));
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Returns the map from the cookie language id to the LCID used for term labels, taken from
        /// the app cache when present. On a cache miss it reads the copy under the temp upload
        /// path, seeding that copy from ~/languagemap.json first if needed, then deserializes and
        /// caches the result. JSON such as {"5":1031} maps cookie language 5 to label language
        /// 1031.
        /// </summary>
        private Dictionary<int, int> GetLanguageMap()
        {
            var cacheKey = AppCachingKeys.Get<string>("languagemap.json");
            var cachedObject = AppManager.Caching.Get<Dictionary<int, int>>(cacheKey);
            if (cachedObject != null)
            {
                return cachedObject;
            }
            else
            {
                TraceEvents.Log.Debug("TermStoreService:GetLanguageMap:CacheMiss");
                var langMapJson = string.Empty;
                if (!AppManager.FileService.Exists(CommonUtility.CombinePathWithTempUploadPath("languagemap.json")))
                {
                    langMapJson = GetLanguageMap("~/languagemap.json");
                    // Writing the copy lets later cache misses read it through FileService instead
                    // of through the web path.
                    AppManager.FileService.WriteAllText(langMapJson, CommonUtility.CombinePathWithTempUploadPath("languagemap.json"));
                }
                else
                {
                    langMapJson = AppManager.FileService.ReadAllText(CommonUtility.CombinePathWithTempUploadPath("languagemap.json"));

                }

                Dictionary<int, int> langmap = JsonConvert.DeserializeObject<Dictionary<int, int>>(langMapJson);
                AppManager.Caching.Add(cacheKey, langmap);
                return langmap;
            }
        }
        /// <summary>
        /// Returns the term's first label in the mapped language, or term.Name. Any error,
        /// including a cookie language missing from the map, is logged at debug level and falls
        /// back to term.Name. Each call costs one round trip.
        /// </summary>
        private string GetLanguageSpecificTermName(Term term, ClientContext ctx)
        {
            try
            {
                var langmap = GetLanguageMap();
                // The indexer throws KeyNotFoundException for an unmapped cookie language; the
                // catch below turns that into term.Name.
                var lcid = langmap[AppManager.Cookie.GetLanguageId()];
                LabelCollection localLabels = term.GetAllLabels(lcid);
                ctx.Load(localLabels);
                ctx.ExecuteQuery();

                List<string> labelsList = new List<string>();
                foreach (Label localLabel in localLabels)
                {
                    labelsList.Add(localLabel.Value);
                }

                // term.Name is used when there are no labels or when the first label is empty.
                return labelsList.Count() > 0 && labelsList[0].Length > 0 ? labelsList[0] : term.Name;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Debug("Error geeting language specific term name. " + ex.Message);
                return term.Name;
            }

        }
        /// <summary>
        /// Batch form of the single-term overload: label queries for all terms go in one round
        /// trip. An unmapped cookie language becomes 0, so no labels are requested and every term
        /// keeps its Name. Unlike the single form, any error returns null, and that includes a
        /// duplicate term id in terms, which makes labelsDict.Add throw.
        /// </summary>
        private Dictionary<Guid, string> GetLanguageSpecificTermName(List<Term> terms, ClientContext ctx)
        {
            Dictionary<Guid, string> returnValue = new Dictionary<Guid, string>();
            try
            {
                var langmap = GetLanguageMap();
                var currentLanguageId = AppManager.Cookie.GetLanguageId();
                var targetLanguageId = langmap.Keys.Contains(currentLanguageId) ? langmap[currentLanguageId] : 0;
                Dictionary<Guid, LabelCollection> labelsDict = new Dictionary<Guid, LabelCollection>();
                foreach (Term term in terms)
                {
                    LabelCollection localLabels = null;
                    if (targetLanguageId != 0)
                    {
                        localLabels = term.GetAllLabels(targetLanguageId);
                        ctx.Load(localLabels);
                    }
                    labelsDict.Add(term.Id, localLabels);
                }
                ctx.ExecuteQuery();
                foreach (var term in terms)
                {
                    // Example: term A with a label "SalesLabel" and term B with none give A mapped
                    // to "SalesLabel" and B mapped to B.Name. Unlike the single form, an empty
                    // first label is used as is.
                    returnValue[term.Id] = labelsDict[term.Id] != null && labelsDict[term.Id].Count() > 0 ? labelsDict[term.Id][0].Value : term.Name;
                }

                return returnValue;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Debug("Error geeting language specific term name. " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Places newTerm under the tree by walking a ";" path whose last segment is not used for
        /// lookup. Names are compared case-insensitively at each level. Example: "Root;Parent;New"
        /// finds Root at this level, recurses with "Parent;New" into Root's children, finds Parent
        /// there, and adds newTerm to Parent's children. A segment with no match at its level adds
        /// nothing.
        /// </summary>
        private void AddSubTerm(MappingTerm newTerm, string pathOfTerm, List<MappingTerm> childMappingTerms)
        {
            string[] items = pathOfTerm.Split(';');
            string name = items[0];
            // check if the current one is a final term
            if (items.Length > 2)
            {
                foreach (MappingTerm childmappingitem in childMappingTerms)
                {
                    if (childmappingitem.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        String newpathOfTerm = string.Join(";", items.Skip(1).ToArray());
                        AddSubTerm(newTerm, newpathOfTerm, childmappingitem.MappingTerms);
                        break;
                    }
                }
            }
            else
            {
                foreach (MappingTerm childmappingitem in childMappingTerms)
                {
                    if (childmappingitem.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        childmappingitem.MappingTerms.Add(newTerm);
                        break;
                    }
                }

            }

        }

        /// <summary>
        /// Adds newTerm under the segment just before newTerm.Name in the path. That name must
        /// appear after at least one segment; otherwise the index lookup below throws. Example:
        /// path "A;B;C" with new term C gives parent B and path "B;C". At a level holding [A], A is
        /// not B, so the method recurses into A's children; there B matches and C is added. Each
        /// child searched before a match at a level is recursed into, so a parent name found in
        /// several of those branches gets the term in each.
        /// </summary>
        private void AddAnchoredSubTerm(MappingTerm newTerm, string pathOfTerm, List<MappingTerm> childMappingTerms)
        {
            string[] items = pathOfTerm.Split(';');
            var indexOfNewTerm = Array.IndexOf(items, newTerm.Name);

            var parentTermName = items[indexOfNewTerm - 1];
            items = items.Skip(indexOfNewTerm - 1).ToArray();
            foreach (MappingTerm childmappingitem in childMappingTerms)
            {
                if (childmappingitem.Name.Equals(parentTermName, StringComparison.InvariantCultureIgnoreCase))
                {
                    childmappingitem.MappingTerms.Add(newTerm);
                    break;
                }
                else
                {
                    String newpathOfTerm = string.Join(";", items.ToArray());
                    AddAnchoredSubTerm(newTerm, newpathOfTerm, childmappingitem.MappingTerms);
                }
            }
        }
    }
}
