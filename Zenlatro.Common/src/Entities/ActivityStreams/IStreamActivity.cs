using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    /// <summary>
    /// An activity with a storage key and a URL that is filled from a template.
    /// </summary>
    public interface IStreamActivity : IAzureResource, IValidatable
    {
        string PartitionKey { get; }
        string id { get; }
        DateTime ActionDate { get; }
        Activity Activity { get; }
        string ZenlatroUrl { get; }

        /// <summary>
        /// Takes a template and sets the ZenlatroUrl property to the parsed value
        /// </summary>
        void BuildStreamActivityUrl(string template);
    }
}
