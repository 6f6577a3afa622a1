/*
 * Result shapes for blob operations: an upload outcome with URI, ETag, success flag and failure
 * text, and a read result pairing content with its ETag.
 */
namespace Zenlatro.Common.Entities
{
    using System;

    public class BlobUploadResponse
    {
        public Uri BlobUri { get; set; }
        public bool IsSuccess { get; set; }
        public string ETag { get; set; }
        public string FailureMessage { get; set; }
    }

    public class BlobReadResponse
    {
        public string ETag { get; set; }
        public string Content { get; set; }
    }
}
