/*
 * Implements IRepository<UserToken> without any storage: adds, updates and deletes report true,
 * the list is empty and the count is zero. Reads build tokens from the arguments alone.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Interfaces.Repository;

namespace Zenlatro.Interchange.Services.Storage
{
    public class NullableTokenStore : IRepository<UserToken>
    {
        public Task<bool> AddAsync(UserToken item)
        {
            return Task.Run(() => true);
        }

        public Task<bool> DeleteAsync(UserToken item)
        {
            return Task.Run(() => true);
        }

        public Task<List<UserToken>> GetAllAsync(object criteria)
        {
            return Task.Run(() => new List<UserToken>());
        }

        public Task<UserToken> GetAsync(object criteria)
        {
            // Echoes the query's user and session ids in a token with no token values; any other
            // criteria type gives null.
            var tokenQueryCriteria = criteria as UserTokenQueryContext;
            if (tokenQueryCriteria == null) return null;
            return Task.Run(() => new UserToken()
            {
                UserId = tokenQueryCriteria.UserId,
                SessionId = tokenQueryCriteria.SessionId
            });
        }

        public Task<int> GetCountAsync(object criteria)
        {
            return Task.Run(() => 0);
        }

        public Task<UserToken> GetByIdAsync(string Id)
        {
            // Builds a token holding only the given session id.
            return Task.Run(() => new UserToken() { SessionId = Id });
        }

        public Task<bool> DeleteAllAsync(UserToken item)
        {
            return Task.Run(() => true);
        }

        public Task<bool> UpdateAsync(UserToken item)
        {
            return Task.Run(() => true);
        }
    }
}
