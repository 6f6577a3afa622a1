/*
 * Tests the KQL builder, which joins the query text and the filter and then ANDs the result with a
 * content scope. With the default scope the scope is three list content classes; with
 * IncludeDefaultScope off it uses only the content sources added through AddScope.
 */
using System.Collections.Generic;
using Xunit;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.Kql;

namespace Zenlatro.Common.Tests.Query
{
    public class KqlQueryTests
    {
        [Fact]
        public void JoinsTextAndFilterAndLimitsToTheDefaultContentClasses()
        {
            var criteria = new KeywordQueryCriteria { QueryText = "O'Neil", Filter = new NumericPropertyExpression("Size") >= 10 };
            criteria.SelectFields.Add(new StringPropertyExpression("Path"));

            var request = new KqlQueryRequestBuilder(criteria).Build(out _);

            // The apostrophe in O'Neil is expected to be doubled, the property name quoted as
            // "Size", and the three default content classes ORed after AND.
            Assert.Equal("((O''Neil AND (\"Size\">=10))) AND (contentclass:STS_ListItem_GenericList OR "
                + "contentclass:STS_ListItem_DocumentLibrary OR contentclass:STS_ListItem_Events)", request.QueryText);
            Assert.Equal(new[] { "Path" }, request.ReturnProperties);
        }

        [Fact]
        public void EmptyTextMatchesAllWithinTheGivenContentSources()
        {
            var builder = new KqlQueryRequestBuilder(new KeywordQueryCriteria { IncludeDefaultScope = false });
            builder.AddScope(new List<ScopeExpression> { new ScopeExpression("People"), ScopeExpression.Default });

            // Empty query text is expected to become *, and each added scope is written as
            // contentsource:"…", joined by commas in the order the scopes were added.
            Assert.Equal("(*) AND (contentsource:\"People\",contentsource:\"\")", builder.Build(out _).QueryText);
        }
    }
}
