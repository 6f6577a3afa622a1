/*
 * Exercises entity validation and its error path. Validate returns a ValidationResponse whose
 * messages name failed properties under a prefix the caller supplies. Validator turns such
 * failures into an ApiException carrying that response, and the response status maps to an HTTP
 * code.
 */
using System.Linq;
using System.Net;
using Xunit;
using Zenlatro.Common.Entities.Audit;
using Zenlatro.Common.Entities.Awards;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// Builds a fully filled audit record in which only the requester varies, so passing null
        /// makes it the single failing field.
        /// </summary>
        private static SasUriAudit Audit(string requester) => new SasUriAudit
        {
            CustomerIp = "127.0.0.1", Requester = requester, RequestedOn = System.DateTime.UtcNow, DurationMinutes = 5, StorageLocation = "t/s/doc"
        };

        [Fact]
        public void MissingRequiredFieldIsAUserErrorNamingTheField()
        {
            Assert.False(Audit("jane").Validate("").IsError());

            // The prefix is put before the property name verbatim, so "audit." yields
            // "audit.Requester".
            ValidationResponse vr = Audit(null).Validate("audit.");

            Assert.True(vr.IsError());
            Assert.Equal(HttpStatusCode.BadRequest, vr.Status.ToHttpStatusCode());
            Assert.Equal("audit.Requester", Assert.Single(vr.Messages).Name);
        }

        [Fact]
        public void NestedEntityIsValidatedUnderItsPropertyName()
        {
            var winner = new CampaignWinnerBase { CampaignId = "c1", Winner = new Employee("", "Eve") };

            ValidationResponse vr = winner.Validate("");

            // Only the nested employee's empty id is reported, under the property that holds it.
            // The winner's own Id, never set here, is non-empty after validation and so is not
            // among the failures.
            Assert.Equal(new[] { "Winner.Id" }, vr.Messages.Select(m => m.Name));
            Assert.False(string.IsNullOrEmpty(winner.Id));
        }

        [Fact]
        public void AssertValidThrowsApiExceptionCarryingTheFailedChecks()
        {
            var e = Assert.Throws<ApiException>(() => Validator.AssertNotNullAndValid("audit", Audit(null)));

            Assert.Equal("audit.Requester", Assert.Single(e.ErrorResponse.Messages).Name);
            Assert.Same(e, ApiException.ToApiException(e));
            Assert.True(new ApiResponse<object>(e.ErrorResponse).IsError);
            // AssertNotNull takes the status code as its third argument, here 404, instead of the
            // 400 a failed validation gives.
            Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<ApiException>(() => Validator.AssertNotNull("Task 7", null, 404)).ErrorResponse.Status.ToHttpStatusCode());
        }
    }
}
