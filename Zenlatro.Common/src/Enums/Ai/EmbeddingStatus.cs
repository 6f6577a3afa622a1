/*
 * Values skip from NotApplicable at 1 to Pending at 5, then rise by five to Initialized at 20.
 */
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Enums.Ai
{
    /// <summary>
    /// Status for Embedding generations
    /// </summary>
    public enum EmbeddingStatus
    {
        NotEmbedded = 0,
        NotApplicable = 1,
        Pending = 5,
        Completed = 10,
        Error = 15,
        Initialized = 20,
    }
}
