/*
 * Persists per-session OAuth tokens as rows in an Azure table. Each user has one partition, keyed
 * by the user id mapped through CommonUtility.GetServiceAccount, and key lookups use the session
 * id as row key. All instances share one static CloudTable, which the static constructor opens and
 * creates if it is missing. AddAsync enforces a login limit by counting unexpired rows in the
 * user's partition, then writes through AddOrUpdateAsync, which also prunes the user's old
 * sessions; UpdateAsync writes without pruning. When EncryptAllTokens is set, the three token
 * fields are encrypted with the session id before writing. GetAllAsync, and GetAsync under that
 * same flag, decrypt Base64 fields with the row's session id.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Interfaces.Repository;
using Zenlatro.Common.Utilities;
using static Zenlatro.Logging.TraceEvents;
using Microsoft.Azure.Cosmos.Table;

namespace Zenlatro.Interchange.Services.OAuth2
{
    public class AzureTableTokenStore : IRepository<UserToken>
    {
        /// <summary>
        /// Shared by every instance and every call; set once by the static constructor.
        /// </summary>
        private static readonly CloudTable Table;

        /// <summary>
        /// Runs once, before the type is first used. If the connection string can't be parsed or
        /// the table can't be created, it throws and the type can't be used. Calling
        /// CreateIfNotExists here lets later calls assume the table exists.
        /// </summary>
        static AzureTableTokenStore()
        {
            var tableClient = CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection).CreateCloudTableClient();
            Table = tableClient.GetTableReference(AppSettings.UserTokenEntityName);
            Table.CreateIfNotExists();
        }

        public async Task<bool> AddAsync(UserToken userToken)
        {
            // Only rows whose ExpireAt hasn't passed are counted, so expired sessions don't use up
            // the limit. Example: with AllowedLogins 3 and two live rows the count is 2 and the
            // add goes ahead; with three live rows it returns false and nothing is written. A
            // value of 0 or less turns the limit off.
            var logins = await GetCountAsync(userToken);
            if (logins >= AppSettings.AllowedLogins && AppSettings.AllowedLogins > 0) return false;

            // Passing true asks AddOrUpdateAsync to prune the user's other, older sessions after
            // the write.
            return await AddOrUpdateAsync(userToken, true);
        }

        public async Task<bool> UpdateAsync(UserToken userToken)
        {
            // Same write path as AddAsync, but with no login limit and no pruning of other
            // sessions.
            return await AddOrUpdateAsync(userToken);
        }

        public async Task<bool> DeleteAsync(UserToken userToken)
        {
            // ETag "*" makes the delete unconditional, so it doesn't fail when the row has changed
            // since it was read. The keys come from the UserTokenEntity built from the token. True
            // is returned once ExecuteAsync completes; any exception it raises propagates.
            var item = new UserTokenEntity(userToken) { ETag = "*" };

            var action = TableOperation.Delete(item);
            await Table.ExecuteAsync(action, GetTableRequestOption(), null);
            return true;
        }

        public async Task<UserToken> GetAsync(object criteria)
        {
            // Only a UserTokenQueryContext is accepted; any other type, or a missing user or
            // session id, yields null without a lookup.
            var tokenQueryCriteria = criteria as UserTokenQueryContext;
            if (tokenQueryCriteria == null) return null;
            Log.Debug("AzureTableTokenStore=>GetAsync() tokenQueryCriteria.UserId: " + tokenQueryCriteria.UserId);
            if (string.IsNullOrEmpty(tokenQueryCriteria.UserId) ||
                string.IsNullOrEmpty(tokenQueryCriteria.SessionId)) return null;

            // Overwrites the caller's UserId with the mapped service account. This makes the
            // lookup hit the same partition the writes use, and the caller's context holds the
            // mapped value afterwards.
            tokenQueryCriteria.UserId = CommonUtility.GetServiceAccount(tokenQueryCriteria.UserId);
            Log.Debug("AzureTableTokenStore=>GetAsync() tokenQueryCriteria.UserId: " + tokenQueryCriteria.UserId);
            // Point lookup: the partition key is the mapped user and the row key is the session
            // id. A missing row leaves Result null, and the method returns null.
            var action = TableOperation.Retrieve<UserTokenEntity>(tokenQueryCriteria.UserId, tokenQueryCriteria.SessionId);
            var response = await Table.ExecuteAsync(action, GetTableRequestOption(), null);
            var userToken = response.Result as UserTokenEntity;
            // Decryption uses the session id as key, mirroring AddOrUpdateAsync; a field that
            // isn't Base64 is returned as stored.
            if (userToken != null && AppSettings.EncryptAllTokens)
            {
                if (!string.IsNullOrEmpty(userToken.GraphToken) && CommonUtility.IsBase64String(userToken.GraphToken))
                {
                    userToken.GraphToken =
                        AppManager.CryptoService.Decrypt(userToken.GraphToken, userToken.SessionId);
                }

                if (!string.IsNullOrEmpty(userToken.SharePointToken) && CommonUtility.IsBase64String(userToken.SharePointToken))
                {
                    userToken.SharePointToken =
                        AppManager.CryptoService.Decrypt(userToken.SharePointToken, userToken.SessionId);
                }

                if (!string.IsNullOrEmpty(userToken.SharePointAdminToken) && CommonUtility.IsBase64String(userToken.SharePointAdminToken))
                {
                    userToken.SharePointAdminToken =
                        AppManager.CryptoService.Decrypt(userToken.SharePointAdminToken, userToken.SessionId);
                }
            }

            // Copies the fields into a plain UserToken, so callers receive that type rather than
            // the table entity.
            return userToken == null
                ? null
                : new UserToken
                {
                    UserId = userToken.UserId,
                    SessionId = userToken.SessionId,
                    GraphToken = userToken.GraphToken,
                    ExpireAt = userToken.ExpireAt,
                    SharePointToken = userToken.SharePointToken,
                    SharePointAdminToken = userToken.SharePointAdminToken
                };
        }

        /// <summary>
        /// The token of a session (the row key), from whichever user holds it; null when none.
        /// </summary>
        public async Task<UserToken> GetByIdAsync(string Id)
        {
            // GetAllAsync filters on RowKey alone, so every partition is searched; if more than
            // one user holds the id, the first row returned wins.
            var tokens = await GetAllAsync(new UserTokenQueryContext { SessionId = Id });
            return tokens.FirstOrDefault();
        }

        /// <summary>
        /// Deletes every session token of the item's user (its mapped service account).
        /// </summary>
        public async Task<bool> DeleteAllAsync(UserToken item)
        {
            // The partition key is the mapped service account, the same key the writes set, so
            // every session of that account is matched.
            var filter = TableQuery.GenerateFilterCondition("PartitionKey", "eq", CommonUtility.GetServiceAccount(item.UserId));
            // The query runs synchronously and is enumerated while deletes are issued one at a
            // time. A failing delete throws and stops the loop, leaving the remaining rows in
            // place.
            foreach (var entity in Table.ExecuteQuery(new TableQuery<UserTokenEntity>().Where(filter), GetTableRequestOption()))
            {
                entity.ETag = "*";
                await Table.ExecuteAsync(TableOperation.Delete(entity), GetTableRequestOption(), null);
            }
            return true;
        }

        public Task<List<UserToken>> GetAllAsync(object criteria)
        {
            var tokenQueryCriteria = criteria as UserTokenQueryContext;
            // Anything other than a UserTokenQueryContext gives null.
            if (tokenQueryCriteria == null)
            { return null; }
            
            List<UserToken> userTokens = new List<UserToken>();

            // Filtering on RowKey alone means the query isn't limited to one partition and may
            // return rows of several users.
            var filter = TableQuery.GenerateFilterCondition("RowKey", "eq", tokenQueryCriteria.SessionId);
            TableQuery<UserTokenEntity> tableQuery = new TableQuery<UserTokenEntity>().Where(filter);
            // ExecuteQuery runs synchronously; the list is wrapped with Task.FromResult at the
            // end.
            IEnumerable<UserTokenEntity> queryResult = Table.ExecuteQuery(tableQuery, GetTableRequestOption());

            foreach (var userToken in queryResult)
            {
                // Each Base64 field is decrypted with the row's own SessionId; other values pass
                // through unchanged.
                if (!string.IsNullOrEmpty(userToken.GraphToken) && CommonUtility.IsBase64String(userToken.GraphToken))
                {
                    userToken.GraphToken =
                        AppManager.CryptoService.Decrypt(userToken.GraphToken, userToken.SessionId);
                }

                if (!string.IsNullOrEmpty(userToken.SharePointToken) && CommonUtility.IsBase64String(userToken.SharePointToken))
                {
                    userToken.SharePointToken =
                        AppManager.CryptoService.Decrypt(userToken.SharePointToken, userToken.SessionId);
                }

                if (!string.IsNullOrEmpty(userToken.SharePointAdminToken) && CommonUtility.IsBase64String(userToken.SharePointAdminToken))
                {
                    userToken.SharePointAdminToken =
                        AppManager.CryptoService.Decrypt(userToken.SharePointAdminToken, userToken.SessionId);
                }

                userTokens.Add(new UserToken
                {
                    UserId = userToken.UserId,
                    SessionId = userToken.SessionId,
                    GraphToken = userToken.GraphToken,
                    ExpireAt = userToken.ExpireAt,
                    SharePointToken = userToken.SharePointToken,
                    SharePointAdminToken = userToken.SharePointAdminToken
                });
            }

            return Task.FromResult<List<UserToken>>(userTokens);
        }

        public async Task<int> GetCountAsync(object criteria)
        {
            var count = 0;
            // The criteria must be a UserToken, otherwise the next line throws
            // NullReferenceException. As with the writes, UserId is mapped to the
            // service account.
            var tokenQueryCriteria = criteria as UserToken;
            var filter = TableQuery.GenerateFilterCondition("PartitionKey", "eq", CommonUtility.GetServiceAccount(tokenQueryCriteria.UserId));
            TableQuery<UserTokenEntity> tableQuery = new TableQuery<UserTokenEntity>().Where(filter);

            var entities = Table.ExecuteQuery(tableQuery, GetTableRequestOption());

            foreach (var entity in entities)
            {
                // Compared with local DateTime.Now; a token expiring exactly now still counts.
                if (entity.ExpireAt >= DateTime.Now) count++;
            }

            // The count is already computed; Task.Run only wraps it in a task.
            return await Task.Run(() => count);
        }

        private static TableRequestOptions GetTableRequestOption()
        {
            // Returning null lets the client use its defaults; when at-rest key encryption is
            // enabled, a new default TableRequestOptions is passed instead.
            if (!AppSettings.IsAtRestKeyEncryptionEnabled) return null;
            return new TableRequestOptions();
        }

        private static async Task<bool> AddOrUpdateAsync(UserToken userToken, bool deleteStaleToken = false)
        {
            try
            {
                Log.Debug(
                    $"AzureTableTokenStore.AddOrUpdateAsync - userToken.userId={userToken.UserId}");
                var item = new UserTokenEntity(userToken);
                // Overrides the partition key with the mapped service account, so every session of
                // the same account shares one partition.
                item.PartitionKey = CommonUtility.GetServiceAccount(item.UserId);
                Log.Debug("AzureTableTokenStore=>AddOrUpdateAsync>> UserId: " + item.UserId);
                // Each non-empty token field is encrypted with the session id as key, the key the
                // read methods decrypt with; empty fields are stored unchanged.
                if (AppSettings.EncryptAllTokens)
                {
                    if (!string.IsNullOrEmpty(item.GraphToken))
                    {
                        item.GraphToken =
                            AppManager.CryptoService.Encrypt(item.GraphToken, item.SessionId);
                    }

                    if (!string.IsNullOrEmpty(item.SharePointToken))
                    {
                        item.SharePointToken =
                            AppManager.CryptoService.Encrypt(item.SharePointToken, item.SessionId);
                    }

                    if (!string.IsNullOrEmpty(item.SharePointAdminToken))
                    {
                        item.SharePointAdminToken =
                            AppManager.CryptoService.Encrypt(item.SharePointAdminToken, item.SessionId);
                    }
                }

                // InsertOrReplace overwrites an existing row with the same keys, so an add for an
                // existing session replaces it rather than failing.
                var action = TableOperation.InsertOrReplace(item);
                await Table.ExecuteAsync(action, GetTableRequestOption(), null);

                // Pruning runs only for adds, and is skipped for the background processor's
                // session, so that session's add leaves the other rows alone.
                if (deleteStaleToken && userToken.SessionId != AppSettings.GetTenantConfig().BackgroundProcessorKey)
                {
                    // Selects the other sessions in the same partition: rows whose SessionId
                    // property differs from the one just written.
                    string filter = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", item.PartitionKey), "and", TableQuery.GenerateFilterCondition("SessionId", "ne", userToken.SessionId));
                    var staleRowsQuery = new TableQuery<UserTokenEntity>().Where(filter);

                    var entities = Table.ExecuteQuery(staleRowsQuery, GetTableRequestOption());
                    foreach (var entity in entities)
                    {
                        try
                        {
                            // A row is deleted only if its last write is older than the retention
                            // period. Example: with TokenRetentionPeriodInHours 24, a row written
                            // 30 hours ago is deleted and one written 2 hours ago is kept.
                            if (entity.Timestamp <= DateTime.Now.AddHours(-1 * AppSettings.OAuth.TokenRetentionPeriodInHours))
                            {

                                // The delete carries the ETag from the query, so it fails if the
                                // row changed in the meantime. The catch below then skips that
                                // row, and one failed delete doesn't fail the add.
                                var deleteAction = TableOperation.Delete(entity);
                                await Table.ExecuteAsync(deleteAction, GetTableRequestOption(), null);
                            }
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // Logs and rethrows, so callers still see the failure; if the stale-row query is
                // what failed, the new row has already been written.
                Log.Error(e);
                throw;
            }
        }
    }
}
