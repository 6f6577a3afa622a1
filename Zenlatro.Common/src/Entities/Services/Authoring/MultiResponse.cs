/*
 * Wraps a result of type T with an optional error message and exception; IsError is derived from
 * the message at construction, and the exception is left out of JSON.
 */
using Newtonsoft.Json;
using System;

namespace Zenlatro.Common.Entities.Services.Authoring
{
    public class MultiResponse<T>
    {
        public MultiResponse()
        {
        }

        [JsonConstructor]
        public MultiResponse(T data, string errorMessage)
        {
            this.Data = data;
            this.ErrorMessage = errorMessage?.Trim();
            // A whitespace-only message trims to empty, so IsError stays false.
            this.IsError = !string.IsNullOrEmpty(errorMessage?.Trim());
        }

        public MultiResponse(T data, string errorMessage, Exception ex) : this(data, errorMessage)
        {
            Error = ex;
        }

        public T Data { get; private set; }

        public bool IsError { get; private set;  }

        public string ErrorMessage { get; private set; }

        [JsonIgnore]
        public Exception Error { get; set; }
    }
}
