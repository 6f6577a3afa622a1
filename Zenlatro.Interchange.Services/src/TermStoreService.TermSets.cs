/*
 * Reads SharePoint term sets through CSOM and turns them into MappingTermSet trees; it also adds
 * terms and reads term names. Readers find the term set with FindTermSet, load all of its terms
 * with GetAllTerms in one more round trip, and then work on them in memory. ToMappingTermSet
 * orders the terms by path depth and places each under its parent, optionally keeping only the
 * subtree below an anchor term. A queued ctx.Load only takes effect at the next ExecuteQuery, so
 * the order of loads and queries matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Zenlatro.Interchange.Core.Taxonomy;

namespace Zenlatro.Interchange.Services
{
    public partial class TermStoreService
    {
        /// <summary>
        /// The term set as a tree of terms (only the terms below the anchor term when one is
        /// given).
        /// </summary>
        private MappingTermSet GetSiteCollectionTermStoreTermSet(Guid storeId, Guid termSetId, ClientContext ctx, string anchorId)
        {
            var termSet = FindTermSet(ctx, storeId, termSetId);
            // A missing term set gives null. An anchorId that is null or not a GUID becomes
            // Guid.Empty and is looked up like any other id; when no term matches it, the whole
            // term set is built.
            return termSet == null ? null : ToMappingTermSet(termSet, ctx, Guid.TryParse(anchorId, out var anchor) ? anchor : Guid.Empty);
        }

        private MappingTermSet GetKeywordsTermSet(Guid storeId, ClientContext ctx)
        {
            var store = TaxonomySession.GetTaxonomySession(ctx).TermStores.GetById(storeId);
            var keywords = store.KeywordsTermSet;
            ctx.Load(keywords);
            ctx.ExecuteQuery("TermStoreService.GetKeywordsTermSet");
            return ToMappingTermSet(keywords, ctx, Guid.Empty);
        }

        /// <summary>
        /// Creates the term in the term set, below the parent term when one is given, in the
        /// store's default language; the new term's id comes back.
        /// </summary>
        private Guid AddTerm(Guid sspId, Guid termSetId, string termName, string parentTermId, ClientContext context)
        {
            using (ClientContext ctx = context ?? GetClientContext())
            {
                var store = TaxonomySession.GetTaxonomySession(ctx).TermStores.GetById(sspId);
                // This queued store load is carried out by the ExecuteQuery inside FindTermSet,
                // which is what makes store.DefaultLanguage readable below.
                ctx.Load(store);
                var termSet = FindTermSet(ctx, sspId, termSetId);
                // The id is chosen here and handed to CreateTerm, so it can be returned without
                // reading the new term back.
                var newId = Guid.NewGuid();
                // A parentTermId that is null or not a GUID creates a top-level term.
                if (Guid.TryParse(parentTermId, out var parentId))
                {
                    var terms = termSet.GetAllTerms();
                    ctx.Load(terms);
                    ctx.ExecuteQuery("TermStoreService.AddTerm");
                    // First throws InvalidOperationException when no term of the set has the
                    // parent id, and nothing is created.
                    terms.First(t => t.Id == parentId).CreateTerm(termName, store.DefaultLanguage, newId);
                }
                else
                {
                    termSet.CreateTerm(termName, store.DefaultLanguage, newId);
                }
                // Sends the queued CreateTerm; the term exists in the store only after this round
                // trip.
                ctx.ExecuteQuery("TermStoreService.AddTerm(2)");
                return newId;
            }
        }

        /// <summary>The term's label in the user's language, else its name.</summary>
        public string GetLanguageSpecificTermLabel(string storeId, string termsetId, string termId)
        {
            using (ClientContext ctx = GetClientContext())
            {
                var terms = FindTermSet(ctx, Guid.Parse(storeId), Guid.Parse(termsetId)).GetAllTerms();
                ctx.Load(terms);
                ctx.ExecuteQuery("TermStoreService.GetLanguageSpecificTermLabel");
                var term = terms.FirstOrDefault(t => t.Id == Guid.Parse(termId));
                return term == null ? null : GetLanguageSpecificTermName(term, ctx);
            }
        }

        /// <summary>Every term of the term set (in the default term store), by id, with its name.</summary>
        public Dictionary<string, object> GetTermsFromTermSet(Guid termSetId)
        {
            using (ClientContext ctx = GetClientContext())
            {
                var store = TaxonomySession.GetTaxonomySession(ctx).GetDefaultSiteCollectionTermStore();
                ctx.Load(store);
                // This round trip is needed to learn the default store's Id before FindTermSet can
                // use it.
                ctx.ExecuteQuery("TermStoreService.GetTermsFromTermSet");
                var terms = FindTermSet(ctx, store.Id, termSetId).GetAllTerms();
                ctx.Load(terms);
                ctx.ExecuteQuery("TermStoreService.GetTermsFromTermSet(2)");
                return terms.ToDictionary(t => t.Id.ToString(), t => (object)t.Name);
            }
        }

        private static TermSet FindTermSet(ClientContext ctx, Guid storeId, Guid termSetId)
        {
            var store = TaxonomySession.GetTaxonomySession(ctx).TermStores.GetById(storeId);
            var groups = store.Groups;
            // Include pulls each group's TermSets in the same request, so the search takes one
            // round trip however many groups there are.
            ctx.Load(groups, gs => gs.Include(g => g.TermSets));
            ctx.ExecuteQuery("TermStoreService.FindTermSet");
            return groups.SelectMany(g => g.TermSets).FirstOrDefault(ts => ts.Id == termSetId);
        }

        private MappingTermSet ToMappingTermSet(TermSet termSet, ClientContext ctx, Guid anchorId)
        {
            var terms = termSet.GetAllTerms();
            ctx.Load(terms);
            ctx.ExecuteQuery("TermStoreService.ToMappingTermSet");
            var allTerms = terms.ToList();
            var anchor = allTerms.FirstOrDefault(t => t.Id == anchorId);
            var result = new MappingTermSet { Id = termSet.Id, Name = termSet.Name, IsAvailableForTagging = true };
            // Parents come before their children, so each term finds its parent already placed.
            foreach (var term in allTerms.OrderBy(t => t.PathOfTerm.Split(';').Length))
            {
                // With an anchor, the anchor itself and every term whose path does not start with
                // the anchor's path plus ';' are skipped. Example: anchor "A;B" keeps "A;B;C" but
                // not "A;B" or "A;BX".
                if (anchor != null && (term.Id == anchor.Id || !term.PathOfTerm.StartsWith(anchor.PathOfTerm + ";")))
                {
                    continue;
                }
                var mappingTerm = new MappingTerm
                {
                    Id = term.Id,
                    Name = term.Name,
                    PathOfTerm = term.PathOfTerm,
                    IsAvailableForTagging = term.IsAvailableForTagging
                };
                // Counts path segments below the anchor, or from the root when there is none.
                // Example: anchor "A;B" (2 segments) and term "A;B;C" (3) give 1, so the term goes
                // to the top level; "A;B;C;D" gives 2.
                var depth = term.PathOfTerm.Split(';').Length - (anchor == null ? 0 : anchor.PathOfTerm.Split(';').Length);
                if (depth == 1)
                {
                    result.MappingTerms.Add(mappingTerm);
                }
                else if (anchor == null)
                {
                    // Deeper terms are passed with their path and the top-level list to
                    // AddSubTerm, or to AddAnchoredSubTerm when an anchor is set.
                    AddSubTerm(mappingTerm, term.PathOfTerm, result.MappingTerms);
                }
                else
                {
                    AddAnchoredSubTerm(mappingTerm, term.PathOfTerm, result.MappingTerms);
                }
            }
            return result;
        }
    }
}
