using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.Kql;
using System.Collections.Generic;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Add query request information
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IQueryRequestBuilder<out T>
    {
        /// <summary>
        /// Given a set of terms, implicitly query the index as `A AND B AND C` (true) or `A OR B OR C` (false)
        /// </summary>
        bool ImplicitAnd { get; set; }

        /// <summary>
        /// Process the current request
        /// </summary>
        /// <returns></returns>
        T Build(out Expression expression);

        /// <summary>
        /// Provide search text
        /// This method Only Represent KQL request. KQL request can have all the search properties and configuraton, so method does not make any sense for graph request
        /// As graph request is read only scoped to access token provided to it, so it will have all the permission to search everything present in tenant.
        /// </summary>
        /// <param name="queryText"></param>
        /// <returns></returns>
        IQueryRequestBuilder<T> AddQueryText(string queryText);

        /// <summary>
        /// Search expression. This is genric property where one can customize fields whicj need to be fetched from index
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        IQueryRequestBuilder<T> AddExpression(Expression expression);

        /// <summary>
        /// Search scope criteria
        /// </summary>
        /// <param name="scope"></param>
        /// <returns></returns>
        /// <remarks>Unscoped in Graph Search</remarks>
        IQueryRequestBuilder<T> AddScope(List<ScopeExpression> scope);

        /// <summary>
        /// Return properties, despite expression in query, user can ask for specific fields to fetch from index
        /// </summary>
        /// <param name="properties"></param>
        /// <returns></returns>
        /// <remarks>Not used in Graph Search</remarks>
        IQueryRequestBuilder<T> AddReturnProperties(HashSet<PropertyExpression> properties);

        /// <summary>
        /// Page sorting
        /// </summary>
        IQueryRequestBuilder<T> AddOrderData(List<SortOrder> sortOrder);

        /// <summary>
        /// Page paging size
        /// </summary>
        /// <param name="paging"></param>
        IQueryRequestBuilder<T> AddPaging(Paging paging);

        /// <summary>
        /// Search refinement criteria, refinement property to provide facets with it's counters
        /// </summary>
        /// <param name="refinementCriteria"></param>
        /// <returns></returns>
        /// <remarks>Not used in Graph Search</remarks>
        IQueryRequestBuilder<T> AddRefinementCriteria(RefinementCriteria refinementCriteria);
    }
}
