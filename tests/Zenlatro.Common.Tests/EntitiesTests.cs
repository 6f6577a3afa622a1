/*
 * Unit tests for Common entities. Each test builds one entity, passes it through a single step (a
 * Newtonsoft.Json round trip, a copy and Validate, or a key or link builder) and checks one
 * visible result. The only shared piece is the private Holder type, so the tests can run in any
 * order.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using Newtonsoft.Json;
using Xunit;
using Zenlatro.Common.Converters;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Accolades;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.CorporateMessaging;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Accolades;

namespace Zenlatro.Common.Tests
{
    public class EntitiesTests
    {
        /// <summary>
        /// Holds a converter-backed NameValueCollection declared ahead of a plain string. A test
        /// can then see whether reading the collection disturbs the property serialized after it.
        /// </summary>
        class Holder
        {
            [JsonConverter(typeof(NameValueCollectionConverter))]
            public NameValueCollection Values { get; set; }
            public string Name { get; set; }
        }

        [Fact]
        public void NullNameValueCollectionKeepsSiblingProperties()
        {
            // Only Name is set, so Values goes out as JSON null. The second assertion shows the
            // converter read past that null and Name still arrived.
            var read = JsonConvert.DeserializeObject<Holder>(JsonConvert.SerializeObject(new Holder { Name = "n" }));

            Assert.Null(read.Values);
            Assert.Equal("n", read.Name);
        }

        [Fact]
        public void CompletedReviewSurvivesJsonRoundTrip()
        {
            var review = new NomineeReview("r1");
            // Completing with true is the case expected to end as Approved; the last argument
            // stays null.
            review.CompleteReview(new UserId("u1", "User One", "u1@example.com"), true, null);

            var read = JsonConvert.DeserializeObject<NomineeReview>(JsonConvert.SerializeObject(review));

            Assert.Equal(AwardNominationStatus.Approved, read.ReviewStatus);
        }

        [Fact]
        public void ValidatingATemplateCopyLeavesTheSourceTranslations()
        {
            var template = new MessageEmailTemplate();
            template.AddTranslation(new MultilingualText(1033, ""));

            // Only the copy is validated. The assertion then checks that the source's translation
            // under key 1033 still has its empty text, so validating the copy left the source's
            // translations alone.
            new MessageEmailTemplate(template).Validate();

            Assert.Equal("", template.Translations[1033].Text);
        }

        [Fact]
        public void CommentsContainerKeysNamedUserFiltersBySite()
        {
            // Tenant t1, site s1, host and prefix UF- go in, and the expected key is the prefix
            // joined to the site id alone.
            Assert.Equal("UF-s1", ContainerExplorer.CommentsContainer.BuildPartitionKey("t1", "s1", "host", "UF-"));
        }

        [Fact]
        public void EndpointWithRootPathKeepsSchemeAndHost()
        {
            var endpoint = new Endpoint("https://login.example.com/");

            // A root-only path splits into a BaseUri without the trailing slash and a Resource of
            // a single slash.
            Assert.Equal("https://login.example.com", endpoint.BaseUri);
            Assert.Equal("/", endpoint.Resource);
        }

        [Fact]
        public void PageLinksStartQueryWhenStartIndexWasTheOnlyParameter()
        {
            // The page is index 2 with size 2, and the request URL carries startIndex 3. First
            // resets startIndex to 1, and Next adds the page size to the current start, so 3 + 2
            // gives 5.
            var page = new Page<string>(new List<string> { "a", "b" }, new PageMetadata { PageIndex = 2, PageSize = 2 });

            var ocp = new OrderedCollectionPage<string>(page, "https://host/api/stream?startIndex=3");

            Assert.Equal("https://host/api/stream?startIndex=1", ocp.First);
            Assert.Equal("https://host/api/stream?startIndex=5", ocp.Next);
        }

        [Fact]
        public void UserActorIsTypedUser()
        {
            // No email is given, yet the actor's Type is still User.
            Assert.Equal("User", ActivityActor.ValueOf(new UserId("u1", "User One", null)).Type);
        }
    }
}
