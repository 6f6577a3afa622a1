using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zenlatro.Common.Entities.Query
{
    /// <summary>
    /// Keyword query response wrapper
    /// </summary>
    [Serializable()]
    public class CamlQueryResponse<T> : ICloneable where T : new()
    {
        /// <summary>
        /// CAML response, which also carries a default view URL and flags for the threshold and for
        /// retries.
        /// </summary>
        private readonly T _relevantResult;

        /// <summary>
        /// Construct with the specified result response set
        /// </summary>
        /// <param name="defaultViewUrl"></param>
        /// <param name="relevantResult"></param>
        /// <param name="relevantResultCount"></param>
        /// <param name="elapsedTime"></param>
        public CamlQueryResponse(string defaultViewUrl, T relevantResult, int relevantResultCount, long elapsedTime)
        {
            DefaultViewUrl = defaultViewUrl;
            _relevantResult = relevantResult;
            ResultRowsCount = relevantResultCount;
            ElapsedTime = elapsedTime;
            // Both flags start as false; the caller sets them after the query runs.
            ExceedsThreshold = false;
            IsRetry = false;
        }

        /// <summary>
        /// The default sharepoint view URL when no view is specified
        /// </summary>
        public string DefaultViewUrl { get; }

        /// <summary>
        /// Get the relevant (non-ignored) result set for this response
        /// </summary>
        public T RelevantResults
        {
            get
            {
                // A null result gives a new empty T on each read.
                if (_relevantResult == null)
                {
                    return new T();
                }
                return _relevantResult;
            }
        }

        /// <summary>
        /// Whether the query went over the list threshold; it starts as false.
        /// </summary>
        public bool ExceedsThreshold { get; set; }

        /// <summary>
        /// Gets the number of relevant results that were actually returned for this query
        /// </summary>
        public int ResultRowsCount { get; set; }

        /// <summary>
        /// Gets the total number is how long the search took for this particular query
        /// </summary>
        public long ElapsedTime { get; }

        /// <summary>
        /// True if this response was the result of a Sorted Fields Retry
        /// (to avoid possible infinite loops)
        /// </summary>
        public bool IsRetry { get; set; }
        /// <summary>
        /// How many of the searched lists the user may read; 0 means everything was filtered out.
        /// </summary>
        public int ListCount { get; set; }
        /// <summary>The query the server ran, and its case-corrected form when the server offers one.</summary>
        public string QueryText { get; set; }
        public string CaseCorrectedQueryText { get; set; }

        /// <summary>
        /// Clone
        /// </summary>
        /// <returns> A deep copy of this object </returns>
        public object Clone()
        {
            // Deep copy; T and everything the response refers to must be serializable.
            using (var ms = new MemoryStream())
            {
                var bf = new BinaryFormatter();
                bf.Serialize(ms, this);

                ms.Position = 0;
                return bf.Deserialize(ms);
            }
        }
    }
}
