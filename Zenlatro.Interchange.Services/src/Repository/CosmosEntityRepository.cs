using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Azure.Cosmos;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// What the activity stream, event subscription, database explorer and log query repositories do on the shared
    /// CosmosDbClient: SQL with its parameters, pages of it (a page size of 0 reads all), and writes that hand back the
    /// entity written.
    /// </summary>
    internal abstract class CosmosEntityRepository
    {
        protected CosmosEntityRepository(CosmosDbClient cosmos)
        {
            Cosmos = cosmos;
        }

        protected CosmosDbClient Cosmos { get; }

        /// <summary>
        /// The document with this id in this partition, default(T) when there is none.
        /// </summary>
        protected Task<T> ReadAsync<T>(ContainerExplorer container, string id, string partitionKey) => Cosmos.ReadAsync<T>(container, id, partitionKey);

        protected Task<List<T>> QueryAsync<T>(ContainerExplorer container, string sql, IDictionary<string, object> parameters, string partitionKey = null)
        {
            Validator.AssertNotNull("Container", container);
            return Cosmos.QueryAsync<T>(container, Definition(sql, parameters), partitionKey);
        }

        protected Task<Page<T>> PageAsync<T>(ContainerExplorer container, string sql, IDictionary<string, object> parameters, string partitionKey, PageFilter filter) =>
            Cosmos.QueryPageAsync<T>(container, Definition(sql, parameters), filter, partitionKey);

        protected async Task<T> CreateAsync<T>(ContainerExplorer container, T item, string partitionKey)
        {
            try
            {
                await Cosmos.GetContainer(container).CreateItemAsync<object>(item, new PartitionKey(partitionKey));
                return item;
            }
            catch (CosmosException e) when (e.StatusCode == HttpStatusCode.Conflict)
            {
                throw new ApiException(ValidationResponse.InvalidState(typeof(T).Name, "already exists"));
            }
        }

        protected async Task<T> UpsertAsync<T>(ContainerExplorer container, T item, string partitionKey)
        {
            await Cosmos.UpsertAsync<object>(container, item, partitionKey);
            return item;
        }

        protected async Task<T> ReplaceAsync<T>(ContainerExplorer container, T item, string id, string partitionKey)
        {
            await Cosmos.GetContainer(container).ReplaceItemAsync<object>(item, id, new PartitionKey(partitionKey));
            return item;
        }

        protected Task<bool> DeleteAsync(ContainerExplorer container, string id, string partitionKey) => Cosmos.DeleteAsync(container, id, partitionKey);

        /// <summary>
        /// Deletes the document named by id, which must be there.
        /// </summary>
        protected async Task DeleteExistingAsync(ContainerExplorer container, string id, string partitionKey, string what)
        {
            Validator.AssertNotEmpty(nameof(id), id);
            if (!await DeleteAsync(container, id, partitionKey))
            {
                throw new ApiException(ValidationResponse.NotFound(what + " " + id));
            }
        }

        /// <summary>
        /// " AND column = @name" with the value as a parameter, or nothing when there is no value.
        /// </summary>
        protected static string Where(IDictionary<string, object> parameters, string column, string name, object value)
        {
            if (value == null || value as string == "")
            {
                return "";
            }
            parameters[name] = value;
            return $" AND {column} = {name}";
        }

        /// <summary>
        /// For the entities whose Validate is not that of IValidatable.
        /// </summary>
        protected static void AssertValid(ValidationResponse validation)
        {
            if (validation.IsError())
            {
                throw new ApiException(validation);
            }
        }

        /// <summary>
        /// The SQL with its parameters.
        /// </summary>
        internal static QueryDefinition Definition(string sql, IDictionary<string, object> parameters)
        {
            var query = new QueryDefinition(sql);
            foreach (var parameter in parameters)
            {
                query = query.WithParameter(parameter.Key, parameter.Value);
            }
            return query;
        }
    }
}
