/*
 * Builds LINQ filters over three directory users through PeopleUtility and checks which names
 * pass. Nested rule groups, not-equals over several values, and matching on all properties are
 * covered.
 */
using System.Collections.Generic;
using System.Linq;
using LinqKit;
using Xunit;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;

namespace Zenlatro.Interchange.Tests
{
    public class PeopleFilterTests
    {
        /// <summary>
        /// Users: ann (Sales, Paris), bob (Sales, Rome) and cat (HR, Paris).
        /// </summary>
        private static readonly List<IPeopleDirectoryQueryable> People = new List<IPeopleDirectoryQueryable>
        {
            User("ann", "Sales", "Paris"), User("bob", "Sales", "Rome"), User("cat", "HR", "Paris")
        };

        private static IPeopleDirectoryQueryable User(string name, string department, string city) =>
            new PeopleDirectoryUser(new KeyValuePair<string, string>("name", name),
                new KeyValuePair<string, string>("department", department), new KeyValuePair<string, string>("city", city));

        /// <summary>
        /// The filter is compiled and run in memory, and the names come back in list order.
        /// </summary>
        private static string[] Names(System.Linq.Expressions.Expression<System.Func<IPeopleDirectoryQueryable, bool>> filter) =>
            People.Where(filter.Compile()).Select(p => p.GetValueForProperty("name")).ToArray();

        [Fact]
        public void NestedOrGroupNarrowsItsAndGroup()
        {
            // The rule is department = sales AND (city = paris OR city = oslo). Ann passes both
            // parts, bob fails the city group, and cat fails the department. The lower-case values
            // still select ann, so the expected result shows the match ignores case.
            var rule = new GroupRule
            {
                op = "and",
                rules = new List<ExprRule> { new ExprRule { Property = "department", Operator = "equals", Value = "sales" } },
                groups = new List<GroupRule> { new GroupRule { op = "or", rules = new List<ExprRule>
                {
                    new ExprRule { Property = "city", Operator = "equals", Value = "paris" },
                    new ExprRule { Property = "city", Operator = "equals", Value = "oslo" }
                } } }
            };

            // The seed predicate is true, so everything that gets excluded comes from the rule.
            var filter = PeopleUtility.BuildFilterExpression(PredicateBuilder.New<IPeopleDirectoryQueryable>(x => true), rule, People);

            Assert.Equal(new[] { "ann" }, Names(filter));
        }

        [Fact]
        public void NotEqualsExcludesEveryValueGiven()
        {
            var values = new List<string> { "Sales", "HR" };

            // Every user is in Sales or HR, so excluding both values leaves nobody, both for the
            // one property and across all properties.
            Assert.Empty(Names(PeopleUtility.FilterPeopleDirectoryObjects("department", values, FilterOperator.NotEquals)));
            Assert.Empty(Names(PeopleUtility.FilterPeopleDirectoryObjectsOnAllProperties(values, FilterOperator.NotEquals)));
            // Rome appears only as bob's city, so the match across all properties finds him
            // through that field alone.
            Assert.Equal(new[] { "bob" }, Names(PeopleUtility.FilterPeopleDirectoryObjectsOnAllProperties(new List<string> { "Rome" }, FilterOperator.Equals)));
        }
    }
}
