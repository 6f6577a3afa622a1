/*
 * Cache response and cache key types that add no members to their Graph base types.
 */
using Zenlatro.Interchange.Core.Entities.Graph;

namespace Zenlatro.Interchange.Core.Entities.Cognitive
{
    public class CognitiveResponse : GraphResponse
    {
        
    }
    public class CognitiveCacheKey : GraphCacheKey
    {
        
    }
}
