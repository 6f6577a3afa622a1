using System.Net;

namespace Zenlatro.Interchange.Core.Entities.Graph
{
    /// <summary>
    /// Represents the response from the Microsoft Graph API
    /// <summary>
    public class GraphResponse
    {
        /// <summary>
        /// Gets or sets the response body.
        /// <summary>
        public string RawData { get; set; }

        /// <summary>
        /// Gets or sets whether or not the request was successful.
        /// <summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets any additional message from the service.
        /// <summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the status code from the response.
        /// <summary>
        public HttpStatusCode StatusCode { get; set; }
    }

    /// <summary>
    /// Represents the cache key
    /// <summary>
    public class GraphCacheKey { 
         /// <summary>
         /// Gets or sets the query parameters (ordered and serialized).
         /// <summary>
          public string key { get; set; }
          
           /// <summary>
           /// Gets or sets cache dependecies 
           /// <summary>
          public string[] dependencies { get; set; }
    }
}
