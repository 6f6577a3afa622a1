/*
 * Filters, sorts, limits and optionally projects an IQueryable<T> using filter rows that name a
 * field, operator, type and value as strings. LinqQuery collects these settings through chained
 * calls. RunOn then asks LinqQueryBuilder for a predicate and a sort key, applies Where, OrderBy
 * and Take in that order, and ends with an optional projection into dictionaries. LinqQueryBuilder
 * compiles each row into an expression-tree comparison on a parameter named x.
 */
namespace Zenlatro.Common.Entities.Query.Linq
{
	using Zenlatro.Common.Entities.Rest;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;

	public class LinqQuery<T> where T : class
	{
		private LinqQueryBuilder<T> _queryBuilder;
		private List<FilterExpression> _filters;
		private OrderBy _orderBy;
		private int _top;
		private string[] _projectionFields;

		/// <summary>
		/// Caps the rows returned: Top(80) yields 50 rows, Top(10) yields 10, and if Top is never
		/// called _top stays 0, so Take(0) returns nothing.
		/// </summary>
		private readonly int _limit = 50;

		public LinqQuery()
		{
			this._queryBuilder = new LinqQueryBuilder<T>();
		}

		public LinqQuery<T> Where(List<FilterExpression> filters)
		{
			this._filters = filters;
			return this;
		}

		public LinqQuery<T> OrderBy(OrderBy orderBy)
		{
			this._orderBy = orderBy;
			return this;
		}

		public LinqQuery<T> Top(int top)
		{
			this._top = top;
			return this;
		}

		public LinqQuery<T> Select(string[] fields)
		{
			this._projectionFields = fields;
			return this;
		}

		public IEnumerable<object> RunOn(IQueryable<T> objects)
		{
			// Null or empty filters give a predicate that is constantly true, so every row passes.
			var filter = this._queryBuilder.BuildFilterQuery(this._filters);
			var query = objects.Where(filter).AsQueryable();

			if (this._orderBy != null)
			{
				// Expression.Convert boxes value-type properties so any property type fits Func<T,
				// object>.
				Expression<Func<T, object>> lambda = this._queryBuilder.BuildSortExpression(this._orderBy.PropertyName);
				query = this._orderBy.Ascending ? query.OrderBy(lambda) : query.OrderByDescending(lambda);
			}

			query = query.Take(this._top > this._limit ? this._limit : this._top);

			if (this._projectionFields != null && this._projectionFields.Length > 0)
			{
				// Projection happens after Take, so at most the capped number of dictionaries is
				// produced.
				return this._queryBuilder.BuildProjection(query, this._projectionFields);
			}

			return query;
		}
	}

	public class LinqQueryBuilder<T> where T : class
	{
		/// <summary>
		/// Rows are folded left to right with no precedence: [A, or B, and C] becomes (A || B)
		/// &amp;&amp; C. The first row's RowOperator is never read, and a later row whose
		/// RowOperator is neither "and" nor "or" after trim and lowercase adds nothing.
		/// </summary>
		public Expression<Func<T, bool>> BuildFilterQuery(List<FilterExpression> filterExpressions, bool defaultToTrueWhenNoFilters = true)
		{
			var expressionBuilder = Expression.Parameter(typeof(T), "x");
			Expression expression = null;

			if (filterExpressions != null && filterExpressions.Count > 0)
			{
				expression = this.BuildFilterExpression(filterExpressions[0], expressionBuilder);
				for (var idx = 1; idx < filterExpressions.Count; idx++)
				{
					switch (filterExpressions[idx].RowOperator.Trim().ToLower())
					{
						case "and":
							expression = Expression.AndAlso(expression, this.BuildFilterExpression(filterExpressions[idx], expressionBuilder));
							break;
						case "or":
							expression = Expression.OrElse(expression, this.BuildFilterExpression(filterExpressions[idx], expressionBuilder));
							break;
					}
				}
			}
			else
			{
				// With no filters the result is a constant, true by default, so callers can choose
				// to match everything or nothing.
				expression = Expression.Constant(defaultToTrueWhenNoFilters);
			}

			return Expression.Lambda<Func<T, bool>>(expression, expressionBuilder);
		}

		public Expression<Func<T, object>> BuildSortExpression(string propertyName)
		{
			try
			{
				var expressionBuilder = Expression.Parameter(typeof(T), "x");
				// Expression.Property throws for a name T does not have; the catch wraps that with
				// the column name.
				var propertyAccess = Expression.Property(expressionBuilder, propertyName);
				return Expression.Lambda<Func<T, object>>(Expression.Convert(propertyAccess, typeof(object)), expressionBuilder);

			}
			catch (Exception ex)
			{
				throw new InvalidOperationException($"Error building sort expression for column '{propertyName}': {ex.Message}", ex);
			}
		}

		public IEnumerable<Dictionary<string, object>> BuildProjection(IEnumerable<T> source, string[] fieldNames)
		{
			// Because this is an iterator method, these checks and exceptions happen only when
			// enumeration starts, not at the call.
			if (fieldNames == null || fieldNames.Count() <= 0)
				throw new ArgumentException($"One or more fields are required to build Projection.");

			var trimmedFieldNames = fieldNames.Select(field => field.Trim()).ToArray(); //removes any blank space
			// Names match case-insensitively and unknown names are ignored; keys use the
			// property's declared casing, so "name" becomes key "Name".
			var properties = typeof(T).GetProperties().Where(prop => trimmedFieldNames.Contains(prop.Name, StringComparer.OrdinalIgnoreCase)).ToArray();

			if (properties == null || properties.Count() <= 0)
				throw new InvalidOperationException($"{typeof(T).Name} entity doesn't contain any of the requested fields for projection. Requested fields: {string.Join(",", fieldNames)}");

			foreach (var item in source)
			{
				var expando = new System.Collections.Generic.Dictionary<string, object>();
				try
				{
					foreach (var prop in properties)
						expando[prop.Name] = prop.GetValue(item);

				}
				catch (Exception ex)
				{
					throw new InvalidOperationException($"Error projecting fields for entity {typeof(T).Name}: {ex.Message}", ex);
				}

				yield return expando;
			}
		}

		/// <summary>
		/// The value constant is built before the property, and any failure from either, or from
		/// the operator, is rethrown as InvalidOperationException naming the field and operator.
		/// </summary>
		private Expression BuildFilterExpression(FilterExpression filter, ParameterExpression parameter)
		{
			try
			{
				var constant = this.BuildColumnValueExpression(filter);
				var property = Expression.Property(parameter, filter.Field);
				Expression body;

				switch (filter.Operator.Trim().ToLower())
				{
					case "is equal to":
						// The comparison needs matching types: an int property with FieldType
						// "int" works, but the same property with the default string type throws
						// and is wrapped above.
						body = Expression.Equal(property, constant);
						break;
					case "is not equal to":
						body = Expression.NotEqual(property, constant);
						break;
					case "is greater than":
						body = Expression.GreaterThan(property, constant);
						break;
					case "is less than":
						body = Expression.LessThan(property, constant);
						break;
					case "is greater than or equal to":
						body = Expression.GreaterThanOrEqual(property, constant);
						break;
					case "is less than or equal to":
						body = Expression.LessThanOrEqual(property, constant);
						break;
					case "contains":
						body = BuildContainsExpression(property, constant);
						break;
					default:
						throw new NotSupportedException("Operator is not supported.");
				}

				return body;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException($"Error building filter expression for column '{filter.Field}' with operator '{filter.Operator}': {ex.Message}", ex);
			}
		}

		private Expression BuildContainsExpression(Expression property, Expression constant)
		{
			if (property.Type == typeof(string) && constant.Type == typeof(string))
			{
				// Both sides are lowercased before Contains, so "Abc" contains "aB" matches.
				var containsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) });

				var toLowerMethod = typeof(string).GetMethod("ToLower", Type.EmptyTypes);
				var propertyLower = Expression.Call(property, toLowerMethod);
				var constantLower = Expression.Call(constant, toLowerMethod);

				return Expression.Call(propertyLower, containsMethod, constantLower);
			}

			throw new NotSupportedException("Doesn't support 'contains' operator. Only string types support this operator");
		}

		private Expression BuildColumnValueExpression(FilterExpression filter)
		{
			object value;
			// "int" and "number" parse as int, so "12" gives 12 and "12.5" throws. "date" and
			// "datetime" go through DateTime.TryParse with the current culture. Any other type
			// keeps the raw string.
			switch (filter.FieldType.Trim().ToLower())
			{
				case "int":
				case "number":
					if (int.TryParse(filter.FieldValue, out int intValue))
						value = intValue;
					else
						throw new ArgumentException($"Invalid value for numeric type: {filter.FieldValue}");
					break;
				case "date":
				case "datetime":
					if (DateTime.TryParse(filter.FieldValue, out DateTime dateTimeValue))
						value = dateTimeValue;
					else
						throw new ArgumentException($"Invalid value for date or datetime type: {filter.FieldValue}");
					break;
				default:
					value = filter.FieldValue;
					break;
			}

			return Expression.Constant(value);
		}
	}
}
