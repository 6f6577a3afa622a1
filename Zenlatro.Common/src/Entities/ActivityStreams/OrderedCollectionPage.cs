/*
 * Turns one Page<T> of results into an ActivityStreams OrderedCollectionPage object for JSON
 * output, with links for the first, previous, current and next page. The links come from the
 * request URL: StripStartIndexFromUrl removes this page's startIndex to get the collection URL,
 * and the constructor appends new startIndex values to it. A next link appears only when the page
 * came back full.
 */
using Zenlatro.Common.Entities.Rest;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class OrderedCollectionPage<T>
    {
        /// <summary>
        /// Get-only with an initializer, so this value is written into every JSON output and never
        /// read back.
        /// </summary>
        [JsonProperty("@context")]
        public string Context { get; } = "https://www.w3.org/ns/activitystreams";
        [JsonProperty("type")]
        public string Type { get; } = "OrderedCollectionPage";
        /// <summary>
        /// Json.NET builds instances through this constructor; the [JsonProperty] attributes let it
        /// set the private setters.
        /// </summary>
        [JsonConstructor]
        public OrderedCollectionPage() { }
        public OrderedCollectionPage(Page<T> page, string pageUrl)
        {
            PageMetadata pd = page.Paging;
            StartIndex = PageMetadata.CalculateStartIndex(pd.PageSize, pd.PageIndex);
            // The URL without its own startIndex becomes the collection id, and every page link
            // appends "startIndex=" to it, after '&' when the stripped URL still has a query
            // string and after '?' otherwise.
            string base_url = StripStartIndexFromUrl(pageUrl, StartIndex);
            string qsep = base_url.Contains("?") ? "&" : "?";
            Summary = string.Format("Page {0}", pd.PageIndex);
            Id = pageUrl;
            PartOf = base_url;
            TotalItems = pd.PageSize;
            Current = pageUrl;
            First = PartOf + qsep + "startIndex=1";
            // Page 1 has no previous link, so Prev stays null.
            if (pd.PageIndex > 1)
            {
                Prev = string.Format("{0}{2}startIndex={1}", PartOf, PageMetadata.CalculateStartIndex(pd.PageSize, pd.PageIndex - 1), qsep);
            }
            // A full page suggests more items follow. With PageSize 10, ten items give a next link
            // and seven do not; null Contents gives none.
            if (page.Contents != null && page.Contents.Count >= pd.PageSize)
            {
                Next = string.Format("{0}{2}startIndex={1}", PartOf, PageMetadata.CalculateStartIndex(pd.PageSize, pd.PageIndex + 1), qsep);
            }
            OrderedItems = page.Contents;
        }

        [JsonProperty("summary")]
        public string Summary { get; private set; }
        [JsonProperty("id")]
        public string Id { get; private set; }
        [JsonProperty("partOf")]
        public string PartOf { get; private set; }
        [JsonProperty("startIndex")]
        public int StartIndex { get; private set; }
        [JsonProperty("totalItems")]
        public int TotalItems { get; private set; }
        [JsonProperty("first")]
        public string First { get; private set; }
        [JsonProperty("prev")]
        public string Prev { get; private set; }
        [JsonProperty("current")]
        public string Current { get; private set; }
        [JsonProperty("next")]
        public string Next { get; private set; }
        [JsonProperty("orderedItems")]
        public IList<T> OrderedItems { get; private set; }
        private string StripStartIndexFromUrl(string url, int startIndex)
        {
            string tok = string.Format("&startIndex={0}", startIndex);
            if (url.Contains(tok))
            {
                return url.Replace(tok, "");
            }
            tok = string.Format("?startIndex={0}", startIndex);
            if (url.Contains(tok))
            {
                string[] sep = { tok };
                string[] parts = url.Split(sep, System.StringSplitOptions.RemoveEmptyEntries) ;
                if (parts.Length > 1)
                {
                    parts[1] = "?" + parts[1].Trim().Substring(1);
                }
                return string.Join("",parts);
            }
            // A URL without this exact token comes back unchanged and serves as the collection URL
            // as is.
            return url;
        }

    }
}
