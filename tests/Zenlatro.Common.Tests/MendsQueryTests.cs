using System;
using Xunit;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.Kql;
using Zenlatro.Common.Entities.Query.Sql;

namespace Zenlatro.Common.Tests
{
    public class MendsQueryTests
    {
        [Fact]
        public void KqlBuilderTreatsBlankTextAsMatchAll()
        {
            var request = new KqlQueryRequestBuilder(new KeywordQueryCriteria { QueryText = "  ", IncludeDefaultScope = false }).Build(out _);

            Assert.Equal("*", request.QueryText);
        }
    }
}
