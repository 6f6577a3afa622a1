/*
 * Tests the Azure Table builder, which turns a filter tree built from &, | and ! on property
 * expressions into OData filter text, and checks that it refuses null checks.
 */
using System;
using Xunit;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.AzureTable;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Tests.Query
{
    public class AzureTableQueryTests
    {
        [Fact]
        public void WritesODataFilterWithQuotedStringsAndBooleansAsNumbers()
        {
            var criteria = new GenericPropertyQueryCriteria
            {
                Filter = new StringPropertyExpression("PartitionKey").EqualTo("O'Neil")
                    & (new NumericPropertyExpression("Age") > 30 | !new BooleanPropertyExpression("Active").EqualTo(true))
            };

            // Every binary operation gets its own parentheses, the quote in O'Neil is doubled, and
            // the boolean true is written as 1.
            Assert.Equal("((PartitionKey eq 'O''Neil') and ((Age gt 30) or not (Active eq 1)))",
                new AzureTableQueryRequestBuilder(criteria).Build(out _).QueryText);
        }

        [Fact]
        public void NullChecksAreRefused()
        {
            var criteria = new GenericPropertyQueryCriteria { Filter = new StringPropertyExpression("Email").IsNull() };

            // The error is expected from Build, not when the criteria are constructed.
            Assert.Throws<NotSupportedException>(() => new AzureTableQueryRequestBuilder(criteria).Build(out _));
        }
    }
}
