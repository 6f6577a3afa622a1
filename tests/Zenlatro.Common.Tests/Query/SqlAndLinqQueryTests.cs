/*
 * Checks two query front ends over one expression model. The SQL request builder renders a
 * combined property filter as text with an alias prefix. LinqQuery turns string-typed filter rows,
 * an ordering, a row limit and a column list into a query run over an in-memory IQueryable. Each
 * test builds its input inline and asserts only the final output, so the tests share no state.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.Linq;
using Zenlatro.Common.Entities.Query.Sql;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Tests.Query
{
    public class SqlAndLinqQueryTests
    {
        public class Person
        {
            public string Name { get; set; }
            public int Age { get; set; }
        }

        [Fact]
        public void SqlBuilderPrefixesColumnsWithTheAliasAndEscapesQuotes()
        {
            var criteria = new GenericPropertyQueryCriteria
            {
                Filter = new StringPropertyExpression("Name").EqualTo("O'Neil") | new NumericPropertyExpression("Age") <= 3
            };

            // The apostrophe in the value is doubled, the | operator becomes OR, and the numeric
            // bound is written unquoted. Every column gets the alias passed to the builder.
            Assert.Equal("t.Name = 'O''Neil' OR t.Age <= 3", new SqlQueryRequestBuilder(criteria, "t").Build(out _).QueryText);
        }

        [Fact]
        public void LinqQueryFiltersSortsTakesAndProjects()
        {
            var people = new[]
            {
                new Person { Name = "Ann", Age = 40 }, new Person { Name = "Bob", Age = 35 },
                new Person { Name = "Cy", Age = 20 }, new Person { Name = "Dana", Age = 25 }
            };

            // The second row's RowOperator "or" joins it to the first, so a person passes if
            // either age or name matches.
            var names = new LinqQuery<Person>()
                .Where(new List<FilterExpression>
                {
                    new FilterExpression { Field = "Age", Operator = "is greater than", FieldValue = "30", FieldType = "int" },
                    new FilterExpression { Field = "Name", Operator = "contains", FieldValue = "AN", FieldType = "string", RowOperator = "or" }
                })
                .OrderBy(new OrderBy("Age", true)).Top(2).Select(new[] { "name" })
                .RunOn(people.AsQueryable())
                .Cast<Dictionary<string, object>>().Select(d => d["Name"]);

            // Tracing the query: age over 30 keeps Ann (40) and Bob (35). "contains AN" adds Dana,
            // so the match ignores case. Ordering by Age with true gives Dana 25, Bob 35, Ann 40,
            // so true means ascending. Top(2) keeps Dana and Bob, and "name" still selects the
            // Name key.
            Assert.Equal(new object[] { "Dana", "Bob" }, names);
        }
    }
}
