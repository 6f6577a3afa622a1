/*
 * Holds one page of a paged OData-style response: the change items, a link for the next request
 * and whether more pages follow. It is built either by reading keys from a parsed dynamic response
 * or from explicit values.
 */
using Microsoft.CSharp.RuntimeBinder;

namespace Zenlatro.PeopleSync.Core.Entities
{
    public class QueryResult
    {
        public QueryResult(dynamic response)
        {
            // A response without a value entry is rejected before any link is read, so this
            // constructor either sets Changes or throws.
            if (response["value"] != null)
            {
                Changes = response["value"];
            }
            else
            {
                throw new ArgumentException("missing changes", "response");
            }

            // A nextLink means more pages follow; a deltaLink ends paging and is kept for a later
            // query; with neither, Link is empty and HasMore false. Count is not read here and
            // stays 0.
            if (response["@odata.nextLink"] != null)
            {
                Link = response["@odata.nextLink"];
                HasMore = true;
            }
            else if (response["@odata.deltaLink"] != null)
            {
                Link = response["@odata.deltaLink"];
                HasMore = false;
            }
            else if (response["value"] != null)
            {
                Link = string.Empty;
                HasMore = false;
            }
            else
            {
                throw new ArgumentException("missing nextLink/deltaLink", "response");
            }
        }

        public QueryResult(object changes, bool hasMore, string link, int count)
        {
            Changes = changes;
            HasMore = hasMore;
            Link = link;
            Count = count;
        }

        public string Link { get; set; }

        public bool HasMore { get; set; }

        public int Count { get; set; }

        public object Changes { get; set; }
    }
}
