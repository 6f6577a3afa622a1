using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Query
{
    /// <summary>
    /// Keyword query response wrapper
    /// </summary>
    [Serializable]
    public class KeywordQueryResponse<T>
    {
        /// <summary>
        /// Construct with the specified result set
        /// </summary>
        /// <param name="relevantResult"></param>
        /// <param name="refinerResult"></param>
        /// <param name="relevantResultCount"></param>
        /// <param name="refinerResultCount"></param>
        /// <param name="elapsedTime"></param>
         public KeywordQueryResponse(T relevantResult, List<RefinementOptionResponse> refinerResult, int relevantResultCount, int refinerResultCount, int elapsedTime)
        {
            // Values are stored as given, with no substitute for null, unlike the CAML response.
            RelevantResults = relevantResult;
            RefinerResults = refinerResult;
            ResultRowsCount = relevantResultCount;
            RefinerRowsCount = refinerResultCount;
            ElapsedTime = elapsedTime;
        }

        /// <summary>
        /// Get the relevant (non-ignored) result set for this response
        /// </summary>
        public T RelevantResults { get; private set; }

        /// <summary>
        /// Refiner groups, which may be null when the caller passes null.
        /// </summary>
        public List<RefinementOptionResponse> RefinerResults { get; private set; }

        /// <summary>
        /// Gets the number of relevant results that were actually returned for this query
        /// </summary>
        public int ResultRowsCount { get; private set; }

        /// <summary>
        /// Gets the number of refiner results that were actually returned for this query
        /// </summary>
        public int RefinerRowsCount { get; private set; }

        /// <summary>
        /// Gets the total number is how long the search took for this particular query
        /// </summary>
        public int ElapsedTime { get; private set; }
    }

    /// <summary>
    /// One refiner and the values it found.
    /// </summary>
    [Serializable]
    public class RefinementOptionResponse
    {
        public string HeaderText { get; set; }

        public List<RefinementItem> Items { get; set; }
    }

    [Serializable]
    public class RefinementItem
    {
        /// <summary>
        /// Each item gets a new random id with no dashes, so two items built the same way still
        /// have different RowIds.
        /// </summary>
        public RefinementItem()
        {
            RowId = Guid.NewGuid().ToString("N");
        }
        public string RowId { get; set; }  //This is just used for UI to be able to identify items when selected

        /// <summary>
        /// Identifies the server-side Refiner element from DefaultRefinementFields (33 of them). Example, "Author".
        /// </summary>
        public string RefinerName { get; set; }

        /// <summary>
        /// Identifies the Refiner value (the name as it appears on the website).
        /// </summary>
        public string RefinementName { get; set; }

        /// <summary>
        /// Identifies the Refiner value (as would be saved against search results).
        /// </summary>
        public string RefinementValue { get; set; }

        /// <summary>
        /// Identifies the Refiner token used for queries. Example, "{{LogininfoUserName}}".
        /// </summary>
        public string RefinementToken { get; set; }

        /// <summary>
        /// The refiner count for the current search results
        /// </summary>
        public int RefinementCount { get; set; }
    }
}
