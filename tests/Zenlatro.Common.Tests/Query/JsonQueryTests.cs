/*
 * Tests JsonExpressionEvaluator, which evaluates a filter tree directly against a JObject, and
 * JsonQueryPathRequestBuilder, which writes the same kind of tree as JSONPath text wrapped in the
 * given prefix and suffix.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.Json;

namespace Zenlatro.Common.Tests.Query
{
    public class JsonQueryTests
    {
        [Fact]
        public void EvaluatorMatchesNumbersListsPrefixesAndMissingFields()
        {
            var person = JObject.Parse("{\"Age\": 42, \"Dept\": \"Sales\", \"Name\": \"Anna\"}");
            var evaluator = new JsonExpressionEvaluator();

            // Age 42 > 40 holds, and "Sales" is expected to match the list "hr, sales" even with
            // the space and the different case.
            Assert.True(evaluator.Evaluate(new NumericPropertyExpression("Age") > 40 & new StringPropertyExpression("Dept").In("hr, sales"), person));
            // "Anna" does not begin with "B", and a comparison on a field the object lacks counts
            // as false, so the OR is false.
            Assert.False(evaluator.Evaluate(new StringPropertyExpression("Name").BeginsWith("B") | new NumericPropertyExpression("Missing").EqualTo(1), person));
            // The comparison on the missing field is false, so its negation is expected to be
            // true.
            Assert.True(evaluator.Evaluate(!new StringPropertyExpression("Missing").EqualTo("x"), person));
        }

        [Fact]
        public void PathBuilderWrapsTheFilterInTheGivenPrefixAndSuffix()
        {
            var criteria = new GenericPropertyQueryCriteria
            {
                Filter = new StringPropertyExpression("Dept").EqualTo("Sales") & new NumericPropertyExpression("Age") >= 18
            };

            // The "@.." argument goes before each field name, && joins the two parts, and the
            // whole filter sits between "$.[?(" and ")]".
            Assert.Equal("$.[?(@..Dept == 'Sales' && @..Age >= 18)]",
                new JsonQueryPathRequestBuilder(criteria, "@..", "$.[?(", ")]").Build(out _).QueryText);
        }
    }
}
