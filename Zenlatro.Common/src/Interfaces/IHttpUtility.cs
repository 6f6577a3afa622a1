using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Request-context values for the current HTTP call.
    /// </summary>
    public interface IHttpUtility
    {
        /// <summary>
        /// Query string of the current request.
        /// </summary>
        NameValueCollection QueryString { get; }

        /// <summary>
        /// Full URL of the current request.
        /// </summary>
        Uri Url { get; }

        /// <summary>
        /// Is context Domain null
        /// </summary>
        bool IsDomainNull { get; }

        /// <summary>
        /// Domain of the current context. Check IsDomainNull before relying on it.
        /// </summary>
        string Domain { get; }

        /// <summary>
        /// True when the request is local.
        /// </summary>
        bool IsLocal { get; }

        string ApplicationBaseDirectory { get; }

        string ContextSiteId { get; }

        string ContextSiteUrl { get; }

        /// <summary>
        /// Site Id Property
        /// </summary>
        string RootSiteId { get; }

        string ContextSiteCollectionId { get; }

        /// <summary>
        /// Site Language Id Property
        /// </summary>
        int ContextSiteLanguageId { get; }

        /// <summary>
        /// Operation id of the current request.
        /// </summary>
        string OperationId { get; }

        IEnumerable<KeyValuePair<string, string>> GetQueryNameValuePairs();

        /// <summary>
        /// Maps a virtual path to a physical path.
        /// </summary>
        string MapPath(string path);

        /// <summary>
        /// Checks whether a background request is valid for the given key.
        /// </summary>
        bool IsValidBackgroundRequest(string key);

        /// <summary>
        /// Current Http Context objecct
        /// </summary>
        object GetCurrentContext();
    }
}
