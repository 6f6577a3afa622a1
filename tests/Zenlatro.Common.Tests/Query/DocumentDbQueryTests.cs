/*
 * Tests the Cosmos SQL builder, which prefixes each field with the alias given to it ("c") and
 * turns filters into a where clause. The tests also check string escaping, IN lists and the list
 * of returned properties.
 */
using Xunit;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.NoSql;

namespace Zenlatro.Common.Tests.Query
{
    public class DocumentDbQueryTests
    {
        [Fact]
        public void BuildsCosmosSqlOnTheAliasWithEscapedStringsAndInList()
        {
            var criteria = new GenericPropertyQueryCriteria
            {
                Filter = new StringPropertyExpression("name").EqualTo("say \"hi\"") & new StringPropertyExpression("dept").In("a,b")
            };
            criteria.SelectFields.Add(new StringPropertyExpression("id"));
            criteria.SelectFields.Add(new StringPropertyExpression("name"));

            var request = new DocumentDbQueryRequestBuilder(criteria, "c").Build(out _);

            // The expected text starts with a space and has two spaces before where; the quotes in
            // the string are escaped with a backslash, and "a,b" is split into a two-item IN list.
            Assert.Equal(" select c.id,c.name from c  where ((c.name = \"say \\\"hi\\\"\") and c.dept IN (\"a\",\"b\"))", request.QueryText);
            Assert.Equal(new[] { "id", "name" }, request.ReturnProperties);
        }

        [Fact]
        public void WithoutFilterOnlySelects()
        {
            var criteria = new GenericPropertyQueryCriteria();
            criteria.SelectFields.Add(new StringPropertyExpression("id"));

            // With no filter the expected text has no leading space and no where clause, only the
            // select with a trailing space.
            Assert.Equal("select c.id from c ", new DocumentDbQueryRequestBuilder(criteria, "c").Build(out _).QueryText);
        }
    }
}
