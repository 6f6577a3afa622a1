/*
 * Table row holding one user session's Graph, SharePoint and SharePoint admin tokens with their
 * expiry. The partition key is the user id and the row key is the session id, so all sessions of
 * one user share a partition.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Utilities;
using Microsoft.Azure.Cosmos.Table;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Zenlatro.Interchange.Services.OAuth2
{
    public class UserTokenEntity : TableEntity
    {
        public string UserId { get; set; }
        public string SessionId { get; set; }
        public string GraphToken { get; set; }
        public string SharePointToken { get; set; }
        public string SharePointAdminToken { get; set; }
        public DateTime ExpireAt { get; set; }

        public UserTokenEntity(UserToken userToken)
        {
            PartitionKey = userToken.UserId;
            RowKey = userToken.SessionId;
            UserId = userToken.UserId;
            SessionId = userToken.SessionId;
            GraphToken = userToken.GraphToken;
            SharePointToken = userToken.SharePointToken;
            SharePointAdminToken = userToken.SharePointAdminToken;
            ExpireAt = userToken.ExpireAt;
        }
        /// <summary>
        /// Needed by the table SDK to materialize rows.
        /// </summary>
        public UserTokenEntity()
        {

        }
    }
}
