/*
 * Round-trips a persona criteria object through Serializer and base64, the form storage holds it
 * in. It then checks that the source name, the paging and the SQL text built from the filter come
 * back unchanged.
 */
using System;
using Xunit;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.Sql;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Utilities;

namespace Zenlatro.Common.Tests
{
    public class SerializerTests
    {
        [Fact]
        public void PersonaCriteriaSurvivesBinaryFormatterThroughBase64()
        {
            var persona = new GenericPropertyQueryCriteria
            {
                SourceName = "users",
                Paging = new Paging(1, 1000),
                Filter = new StringPropertyExpression("department").EqualTo("R&D") & new NumericPropertyExpression("level") >= 3
            };

            // Storage clients keep persona criteria as base64 of the BinaryFormatter bytes.
            string stored = Convert.ToBase64String(Serializer.Serialize(persona));
            var read = Serializer.Deserialize<GenericPropertyQueryCriteria>(Convert.FromBase64String(stored));

            Assert.Equal("users", read.SourceName);
            Assert.Equal(1000, read.Paging.PageSize);
            // Comparing the SQL text built from each copy checks the whole filter tree, operators
            // and values, without needing equality on expression objects.
            Assert.Equal(new SqlQueryRequestBuilder(persona, "c").Build(out _).QueryText,
                         new SqlQueryRequestBuilder(read, "c").Build(out _).QueryText);
            // A null byte array gives null back instead of throwing.
            Assert.Null(Serializer.Deserialize<GenericPropertyQueryCriteria>(null));
        }
    }
}
