using Xunit;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Services.Directory;

namespace Zenlatro.Interchange.Services.Tests
{
    /// <summary>Cases for the mends of the 006 services (ContentTypeService.cs through Workflow4Service.cs).</summary>
    public class MendsServicesBTests
    {
        [Fact]
        public void EqualityOnAFullNameStaysOneComparison()
        {
            Assert.IsType<EqualExpression>(LogicalUtility.Build("displayName", "Ann Lee", FilterOperator.Equals));
        }
    }
}
