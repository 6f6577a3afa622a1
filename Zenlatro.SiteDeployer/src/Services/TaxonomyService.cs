using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;

namespace Zenlatro.SiteDeployer.Services
{
    /// <summary>
    /// Term sets of the site collection group: creates them from Taxonomy\terms.xml
    /// (&lt;termsets&gt;&lt;termset name&gt;&lt;terms&gt;&lt;term name&gt;...), adds the other labels
    /// of Taxonomy\aliases.xml, and resolves term set and term ids for fields and list data.
    /// </summary>
    public class TaxonomyService : SPWrapperBase
    {
        public string AssetDirectory { get; set; }

        /// <summary>
        /// Creates the term sets of termsetData, or of Taxonomy\terms.xml when it is empty. A term
        /// set that already exists is left as it is; terms are created in language 1033, two levels
        /// deep.
        /// </summary>
        public void AddTermSets(string termsetData)
        {
            var doc = new XmlDocument();
            doc.LoadXml(!string.IsNullOrEmpty(termsetData) ? termsetData : System.IO.File.ReadAllText(TaxonomyFile("terms.xml")));
            using (var ctx = GetConsoleClientContext())
            {
                var group = GetSiteCollectionGroup(ctx, out _);
                foreach (XmlNode termSetNode in doc.SelectNodes("/termsets/termset"))
                {
                    var termSetName = Name(termSetNode);
                    if (group.TermSets.Any(t => t.Name.Equals(termSetName)))
                    {
                        continue;
                    }
                    var termSet = group.CreateTermSet(termSetName, Guid.NewGuid(), 1033);
                    foreach (XmlNode termNode in termSetNode.SelectNodes("terms/term"))
                    {
                        var term = termSet.CreateTerm(Name(termNode), 1033, Guid.NewGuid());
                        term.IsAvailableForTagging = termNode.Attributes["enableTagging"] == null || Convert.ToBoolean(termNode.Attributes["enableTagging"].Value);
                        foreach (XmlNode childNode in termNode.SelectNodes("terms/term"))
                        {
                            term.CreateTerm(Name(childNode), 1033, Guid.NewGuid());
                        }
                    }
                    ctx.ExecuteQuery(string.Empty);
                }
            }
        }

        /// <summary>
        /// Adds each &lt;alias termset term label/&gt; of Taxonomy\aliases.xml as another label of
        /// the term; aliases of unknown terms are reported and skipped.
        /// </summary>
        public void AddAliases()
        {
            var doc = new XmlDocument();
            doc.LoadXml(System.IO.File.ReadAllText(TaxonomyFile("aliases.xml")));
            using (var ctx = GetConsoleClientContext())
            {
                var group = GetSiteCollectionGroup(ctx, out _);
                foreach (XmlNode alias in doc.SelectNodes("/aliases/alias"))
                {
                    var termSetName = alias.Attributes["termset"].Value;
                    var termName = alias.Attributes["term"].Value;
                    var termSet = group.TermSets.FirstOrDefault(t => t.Name.Equals(termSetName));
                    Term term = null;
                    if (termSet != null)
                    {
                        var terms = termSet.GetAllTerms();
                        ctx.Load(terms);
                        ctx.ExecuteQuery(string.Empty);
                        term = terms.FirstOrDefault(t => t.Name.Equals(termName));
                    }
                    if (term == null)
                    {
                        Console.WriteLine("AddAliases: term " + termSetName + "/" + termName + " not found");
                        continue;
                    }
                    term.CreateLabel(alias.Attributes["label"].Value, 1033, false);
                    ctx.ExecuteQuery(string.Empty);
                }
            }
        }

        /// <summary>
        /// Id of the site collection group's term set of that name, Guid.Empty when there is none;
        /// sspId is set to the term store id.
        /// </summary>
        public Guid GetTermSetId(string termSetName, ref Guid sspId)
        {
            using (var ctx = GetConsoleClientContext())
            {
                var group = GetSiteCollectionGroup(ctx, out var termStore);
                sspId = termStore.Id;
                var termSet = group.TermSets.FirstOrDefault(t => t.Name.Equals(termSetName));
                return termSet != null ? termSet.Id : Guid.Empty;
            }
        }

        /// <summary>
        /// Ids of the named terms of a term set, keyed by name; names not found are left out.
        /// </summary>
        public Dictionary<string, Guid> GetTermIds(List<string> termsToFind, Guid termSetId, Guid sspId)
        {
            var result = new Dictionary<string, Guid>();
            using (var ctx = GetConsoleClientContext())
            {
                var termStore = TaxonomySession.GetTaxonomySession(ctx).TermStores.GetById(sspId);
                var terms = termStore.GetSiteCollectionGroup(ctx.Site, true).TermSets.GetById(termSetId).GetAllTerms();
                ctx.Load(terms);
                ctx.ExecuteQuery(string.Empty);
                foreach (var name in termsToFind)
                {
                    var term = terms.FirstOrDefault(t => t.Name.Equals(name));
                    if (term != null && !result.ContainsKey(term.Name))
                    {
                        result.Add(term.Name, term.Id);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Fills the SspId and TermSetId properties (Customization/ArrayOfProperty) of every
        /// content type field ref that names a TermSet.
        /// </summary>
        public XmlDocument SetTermSetId(XmlDocument doc)
        {
            foreach (XmlNode fieldRef in doc.SelectNodes("//ContentType/FieldRefs/*[@TermSet]"))
            {
                var sspId = Guid.Empty;
                var termSetId = GetTermSetId(fieldRef.Attributes["TermSet"].Value, ref sspId);
                foreach (XmlNode property in fieldRef.SelectNodes("Customization/ArrayOfProperty/Property"))
                {
                    var name = property.SelectSingleNode("Name")?.InnerText.ToLower();
                    var value = property.SelectSingleNode("Value");
                    if (value != null && name == "sspid")
                    {
                        value.InnerText = sspId.ToString();
                    }
                    else if (value != null && name == "termsetid")
                    {
                        value.InnerText = termSetId.ToString();
                    }
                }
            }
            return doc;
        }

        private TermGroup GetSiteCollectionGroup(ClientContext ctx, out TermStore termStore)
        {
            termStore = TaxonomySession.GetTaxonomySession(ctx).GetDefaultSiteCollectionTermStore();
            var group = termStore.GetSiteCollectionGroup(ctx.Site, true);
            ctx.Load(termStore);
            ctx.Load(group);
            ctx.Load(group.TermSets);
            ctx.ExecuteQuery(string.Empty);
            return group;
        }

        private string TaxonomyFile(string fileName)
        {
            return EnvironmentPath + "SiteDefinitions\\" + AssetDirectory + "\\Taxonomy\\" + fileName;
        }

        private static string Name(XmlNode node)
        {
            return node.Attributes["name"]?.Value ?? node.Attributes["Name"]?.Value;
        }
    }
}
