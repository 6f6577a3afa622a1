/*
 * Data-contract wrapper that returns one page of comments together with its paging information.
 * The constructor stores both references exactly as given, without copying them or checking for
 * null.
 */
using Zenlatro.Common.Entities;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Zenlatro.Interchange.Core.Entities.Collaboration
{
    [System.Serializable, DataContract]
    public class CommentResponse
    {
        public CommentResponse(List<Comment> comments, Paging paging)
        {
            this.Comments = comments;
            this.PageInfo = paging;
        }

        [DataMember]
        public List<Comment> Comments { get; set; }

        [DataMember]
        public Paging PageInfo { get; set; }
    }
}
