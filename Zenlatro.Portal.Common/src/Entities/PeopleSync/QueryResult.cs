/*
 * Holds one page of a change query: the changes payload, a continuation link and whether more
 * pages follow. The constructor taking a dynamic response reads "value" as the changes, then picks
 * the link: "@odata.nextLink" means more pages follow, "@odata.deltaLink" marks the last page, and
 * with neither the link is empty. Count and ProcessedCount are plain counters that no constructor
 * sets.
 */
namespace Zenlatro.Portal.Common.Entities.PeopleSync
{
    public class QueryResult
    {
        public QueryResult()
        {
            // Changes starts as an empty string, not null, until a caller replaces it.
            this.Link = string.Empty;
            this.Changes = string.Empty;
        }

        public QueryResult(object changes, bool hasMore, string link)
        {
            this.Changes = changes;
            this.HasMore = hasMore;
            this.Link = link;
        }

        public QueryResult(dynamic response)
        {
            // A response without "value" is rejected before any link is read.
            if (response["value"] != null)
            {
                this.Changes = response["value"];
            }
            else
            {
                throw new System.ArgumentException("missing changes", "response");
            }

            // nextLink is checked first, so a response carrying both links is treated as having
            // more pages.
            if (response["@odata.nextLink"] != null)
            {
                this.Link = response["@odata.nextLink"];
                this.HasMore = true;
            }
            else if (response["@odata.deltaLink"] != null)
            {
                this.Link = response["@odata.deltaLink"];
                this.HasMore = false;
            }
            else if (response["value"] != null)
            {
                this.Link = string.Empty;
                this.HasMore = false;
            }
            else
            {
                throw new System.ArgumentException("missing nextLink/deltaLink", "response");
            }
        }

        public string Link { get; set; }

        public bool HasMore { get; set; }

        public object Changes { get; set; }

        public int Count { get; set; }
        public int ProcessedCount { get; set; }
        
    }
}
