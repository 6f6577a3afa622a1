using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zenlatro.Common.Entities.Query
{
    /// <summary>
    /// Generic property query response wrapper
    /// </summary>
    [Serializable()]
    public class GenericPropertyQueryResponse<T> : ICloneable where T : new()
    {
        /// <summary>
        /// Generic response: results, row count and time taken.
        /// </summary>
        private readonly T _relevantResult;

        /// <summary>
        /// Construct with the specified result set
        /// </summary>
        /// <param name="relevantResult"></param>
        /// <param name="relevantResultCount"></param>
        /// <param name="elapsedTime"></param>
        public GenericPropertyQueryResponse(T relevantResult, int relevantResultCount, long elapsedTime)
        {
            _relevantResult = relevantResult;
            ResultRowsCount = relevantResultCount;
            ElapsedTime = elapsedTime;
        }

        /// <summary>
        /// Get the result set for this response
        /// </summary>
        public T RelevantResults
        {
            get
            {
                // A null result is turned into a fresh empty T on every read, so callers never see
                // null, but each read returns a new instance.
                if (_relevantResult == null)
                {
                    return new T();
                }
                return _relevantResult;
            }
        }

        /// <summary>
        /// Gets the number of relevant results that were actually returned for this query
        /// </summary>
        public int ResultRowsCount { get; set; }

        /// <summary>
        /// Gets the total number is how long the search took for this particular query
        /// </summary>
        public long ElapsedTime { get; }

        /// <summary>
        /// Clone
        /// </summary>
        /// <returns> A deep copy of this object </returns>
        public object Clone()
        {
            // Deep copy; T must be serializable as well.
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
