using System;
using Zenlatro.Common.Entities;

namespace Zenlatro.Interchange.Core.Entities
{
    /// <summary>
    /// The request for getting a bunch of comments
    /// </summary>
    [Serializable]
    public class GetCommentRequest : CommentRequest
    {
        /// <summary>
        /// Guid.Empty when unset; PageRequest stays null unless assigned.
        /// </summary>
        public Guid ParentId { get; set; }
        public Paging PageRequest { get; set; }
    }
}
