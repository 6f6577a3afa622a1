using System;

namespace Zenlatro.Common.Entities.Query.Kql
{
    /// <summary>
    /// The content source data.
    /// </summary>
    [Serializable]
    public class ContnetSourceData
    {
        /// <summary>
        /// Gets or sets the Source item Name.
        /// </summary>
        /// <value>The Name of the content source.</value>
        public string ContentSourceName { get; set; }

        /// <summary>
        /// Starts with an empty name; the default scope resolves to this name in the builder and in
        /// KqlScopeResolver.
        /// </summary>
        public static ContnetSourceData Create()
        {
            return new ContnetSourceData
            {
                ContentSourceName = string.Empty
            };
        }
    }
}
