/*
 * Checks the exact strings that the two Azure Search builders produce from a
 * GenericPropertyQueryCriteria. The filter builder writes OData filter syntax, and the full-syntax
 * builder writes Lucene-style search text. Every assertion compares the whole string, so any
 * change in parentheses, spacing or operator case makes them fail.
 */
using Xunit;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.AzureSearch;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Tests.Query
{
    public class AzureSearchQueryTests
    {
        [Fact]
        public void FilterBuilderWritesSearchInIsMatchPerWordAndSplitsGreaterOrEqual()
        {
            // The & operator nests left to right, so the first two conditions end up one bracket
            // level deeper than the Level condition.
            var criteria = new GenericPropertyQueryCriteria
            {
                Filter = new StringPropertyExpression("Department").In("HR,IT")
                    & new StringPropertyExpression("Title").Contains("red car")
                    & new NumericPropertyExpression("Level") >= 5
            };

            // Contains on "red car" becomes one regex term per word, joined with AND inside
            // search.ismatch. The >= 5 condition is written as gt 5 or eq 5.
            Assert.Equal("(((search.in(Department,'HR,IT')) and search.ismatch('(Title:/.*red.*/) AND (Title:/.*car.*/)', 'Title', 'full', 'all'))"
                + " and ((Level gt 5) or (Level eq 5)))",
                new AzureSearchQueryFilterRequestBuilder(criteria).Build(out _).QueryText);
            // Criteria with no filter yield the literal true, which matches every document.
            Assert.Equal("true", new AzureSearchQueryFilterRequestBuilder(new GenericPropertyQueryCriteria()).Build(out _).QueryText);
        }

        [Fact]
        public void FilterBuilderWritesANegatedConditionUnderNot()
        {
            var criteria = new GenericPropertyQueryCriteria
            {
                Filter = new StringPropertyExpression("Department").EqualTo("HR") & !new StringPropertyExpression("Title").EqualTo("Intern")
            };

            // A unary ! on an expression comes out as not, wrapped around the comparison in its
            // own brackets.
            Assert.Equal("((Department eq 'HR') and not ((Title eq 'Intern')))", new AzureSearchQueryFilterRequestBuilder(criteria).Build(out _).QueryText);
        }

        [Fact]
        public void FullSyntaxBuilderJoinsTextAndFieldedTermsAndMatchesAllWhenEmpty()
        {
            var criteria = new GenericPropertyQueryCriteria { QueryText = "bike", Filter = new StringPropertyExpression("Color").EqualTo("red") };

            // The free text and the fielded term are joined with AND, and the string value is
            // quoted after the field name.
            Assert.Equal("(bike AND (Color:\"red\"))", new AzureSearchQueryRequestBuilder(criteria).Build(out _).QueryText);
            // With neither query text nor filter, the builder returns *, the match-all search.
            Assert.Equal("*", new AzureSearchQueryRequestBuilder(new GenericPropertyQueryCriteria()).Build(out _).QueryText);
        }
    }
}
