using Xunit;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Services.Directory;

namespace Zenlatro.Interchange.Services.Tests
{
    /// <summary>The directory's LogicalUtility, building filter expressions from a property, value and operator.</summary>
    public class LogicalUtilityTests
    {
        [Fact]
        public void EqualityOnAFullNameStaysOneComparison()
        {
            Assert.IsType<EqualExpression>(LogicalUtility.Build("displayName", "Ann Lee", FilterOperator.Equals));
        }
    }
}
