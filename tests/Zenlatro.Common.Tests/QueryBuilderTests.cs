/*
 * Covers three small behaviours: how the KQL builder handles blank query text, how the SQL builder
 * writes date comparisons with and without the time part, and how a user set compares ids against
 * its comma-separated list.
 */
using System;
using Xunit;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.Kql;
using Zenlatro.Common.Entities.Query.Sql;

namespace Zenlatro.Common.Tests
{
    public class QueryBuilderTests
    {
        [Fact]
        public void KqlBuilderTreatsBlankTextAsMatchAll()
        {
            var request = new KqlQueryRequestBuilder(new KeywordQueryCriteria { QueryText = "  ", IncludeDefaultScope = false }).Build(out _);

            Assert.Equal("*", request.QueryText);
        }

        [Fact]
        public void SqlBuilderQuotesDatesAndKeepsTheTimeWhenAsked()
        {
            var day = new DateTime(2020, 3, 5, 14, 30, 0, DateTimeKind.Utc);
            var criteria = new GenericPropertyQueryCriteria
            {
                Filter = new DatePropertyExpression("Created") >= day
                    & new DatePropertyExpression("Modified") { IncludeTimeValue = true } < day
            };

            // Without IncludeTimeValue the value is cut to midnight; with it, 14:30 is kept. Both
            // are written as quoted UTC ISO strings, and & joins the two conditions with AND.
            Assert.Equal("t.Created >= '2020-03-05T00:00:00Z' AND t.Modified < '2020-03-05T14:30:00Z'",
                new SqlQueryRequestBuilder(criteria, "t").Build(out _).QueryText);
        }

        [Fact]
        public void UserSetMatchesWholeIdsOnly()
        {
            var set = new UserSet("u10,u20", "Ann,Bob", UserSet.UserType);

            Assert.True(set.IsUserInSet(new User { Id = "u20" }));
            // "u1" is a prefix of "u10", so only a match on whole list entries rejects it.
            Assert.False(set.IsUserInSet(new User { Id = "u1" }));
        }
    }
}
