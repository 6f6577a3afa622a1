using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Query.Kql
{
    /// <summary>
    /// Custom Refinemnt Filter value that allows us to build a metadata driven search filter
    /// </summary>
    [Serializable]
    public class KqlFacet
    {
        /// <summary>
        /// The bucket list starts empty so callers can add to it without a null check.
        /// </summary>
        public KqlFacet()
        {
            BucketList = new List<KqlFacetBucket>();
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Buckets are held as the abstract KqlFacetBucket type.
        /// </summary>
        public ICollection<KqlFacetBucket> BucketList { get; set; }
    }
}
