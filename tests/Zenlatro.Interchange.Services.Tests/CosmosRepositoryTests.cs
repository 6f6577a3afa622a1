/*
 * Runs the comments, reactions, notifications, action history and failure-retry services against
 * Cosmos containers made once in the static constructor. That constructor also seeds the people
 * data that persona and group notifications resolve against. All tests use the shared Tenant and
 * Site and the seeded users from CosmosJobs. They stay apart through new GUIDs for items,
 * subscriptions and notification text rather than through separate sites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Comments;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Reactions;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Examples.InterchangeServices;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces.ActivityStreams;
using Zenlatro.Interchange.Core.Interfaces.Comments;
using Zenlatro.Interchange.Core.Interfaces.Notifications;
using Zenlatro.Interchange.Core.Interfaces.Reactions;
using Zenlatro.Interchange.Services.Repository;
using static Zenlatro.Examples.InterchangeServices.CosmosJobs;

namespace Zenlatro.Interchange.Services.Tests
{
    /// <summary>The services on the Cosmos repositories, wired as the example wires them, on an empty Cosmos stand-in.</summary>
    public class CosmosRepositoryTests
    {
        static CosmosRepositoryTests()
        {
            CompositionRoot.Wire();
            CompositionRoot.MakeCosmosContainers(ContainerExplorer.CommentsContainer, ContainerExplorer.OtherContainer, ContainerExplorer.UsersContainer);
            // Seeding has to finish before any test, because the persona and group test finds its
            // recipients among these people.
            SeedPeople();
        }

        public CosmosRepositoryTests()
        {
            // xUnit creates a new instance for each test, so every test runs in a request context
            // of its own.
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
        }

        /// <summary>
        /// A new GUID per call gives each test's comments and reactions an item of its own.
        /// </summary>
        static ItemReferenceBase NewItem() => new ItemReferenceBase { Id = Guid.NewGuid().ToString(), Title = "News", ItemType = ItemReferenceBase.ItemTypeItem };

        [Fact]
        public async Task ReplyCountsOnItsThreadAndGoesWithIt()
        {
            var comments = ObjectFactory.Get<ICommentsService>();
            var item = NewItem();
            // The local function fixes tenant, site, item and message, so only the author and
            // parent differ; the root comment passes a null parent.
            Comment NewComment(UserId author, string parentId) => new Comment { TenantId = Tenant, SiteId = Site, Item = item, Author = author, ParentId = parentId, Message = new MultilingualText(1033, "Hi") };
            var first = (await comments.CreateAsync(NewComment(Alice, null))).Data;
            await comments.CreateAsync(NewComment(Bob, first.Id));

            var threads = (await comments.ListAsync(new CommentsFilter(1, 10, null, Tenant, Site, item.Id) { IsNested = false })).Data.Contents;
            // With IsNested false only top-level comments are listed: the reply is not a thread of
            // its own but the single child of the first.
            Assert.Equal((first.Id, 1), (Assert.Single(threads).Id, threads[0].ChildCount));
            // The item count includes replies, so it is 2; the value is unsigned, hence 2u.
            Assert.Equal(2u, (await comments.GetItemCommentCount(Site, item.Id)).Data);
            await comments.DeleteAsync(Site, first.Id, Alice.Id);
            // Deleting the thread's root also removes its reply, so the count drops from 2 to 0,
            // not to 1.
            Assert.Equal(0u, (await comments.GetItemCommentCount(Site, item.Id)).Data);
        }

        [Fact]
        public async Task EachUserKeepsOneReactionPerItem()
        {
            var reactions = ObjectFactory.Get<IReactionsService>();
            var item = NewItem();
            await reactions.ImportReactionTypesAsync(new List<ReactionType> { new ReactionType { Id = "LIKE", CssClass = "like", TenantId = Tenant, SiteId = Site } });
            foreach (var (user, type) in new[] { (Alice, "LOVE"), (Alice, "LIKE"), (Bob, "LIKE") })
            {
                await reactions.UpsertItemReactionAsync(new Reaction { TenantId = Tenant, SiteId = Site, Item = item, Author = user, ReactionTypeId = type });
            }

            var counts = (await reactions.GetReactionCountsAsync(Tenant, Site, item.Id, Alice.Id, false)).Data;
            // Only LIKE shows, with 2: the first user's last reaction, LIKE, is the one kept for
            // them, and the other user's LIKE makes the second.
            Assert.Equal("LIKE 2", string.Join(", ", counts.CountsByType.Select(c => c.ReactionType.Id + " " + c.Total)));
            // Passing the first user's id makes the result also report that user's current
            // reaction.
            Assert.Equal("LIKE", counts.UserReactionTypeId);
        }

        /// <summary>
        /// Only the text varies between calls; each test passes a fresh GUID so its notifications
        /// can be told apart from other tests'.
        /// </summary>
        static Notification Message(string text) => new Notification
        {
            TenantId = Tenant, SiteId = Site, Type = NotificationType.Message.Label, Sender = ActivityActor.Zenlatro,
            Message = new TextTranslations().AddTranslation(new MultilingualText(1033, text))
        };

        /// <summary>
        /// Lists the user's notifications on the site and keeps those whose 1033 translation equals
        /// the text. The false argument leaves out ones already read, as the mark-as-read test
        /// shows.
        /// </summary>
        static async Task<List<Notification>> Unread(UserId user, string text) =>
            (await ObjectFactory.Get<INotificationsService>().ListAsync(new NotificationsFilter(1, 0, null, Tenant, Site, user.Id, false, null))).Data.Contents
                .Where(n => n.Message?.GetTranslatedText(1033, 1033, null) == text).ToList();

        [Fact]
        public async Task NotificationForUsersIsUnreadUntilMarkedRead()
        {
            var notifications = ObjectFactory.Get<INotificationsService>();
            var text = Guid.NewGuid().ToString();
            // One batch call gives each recipient a copy of their own with its own read state.
            await notifications.CreateForUsersBatchAsync(Message(text), new HashSet<UserId> { Alice, Bob });

            var unread = Assert.Single(await Unread(Bob, text));
            // Only the second user's copy is marked, so the first user's copy stays unread.
            await notifications.MarkAsReadByRecipientAsync(Site, Bob.Id, new HashSet<string> { unread.Id });
            Assert.Empty(await Unread(Bob, text));
            Assert.Single(await Unread(Alice, text));
        }

        [Fact]
        public async Task PersonaAndGroupReachTheUsersThePeopleSyncWrote()
        {
            var notifications = ObjectFactory.Get<INotificationsService>();
            var text = Guid.NewGuid().ToString();
            await notifications.CreateForPersonasBatch(Message(text), new HashSet<string> { "Moderators" });
            await notifications.CreateForGroupsBatch(Message(text), new HashSet<string> { "g-editors" });

            // One seeded user is reached by both the persona and the group and gets two
            // notifications. Another is reached by one of them, and the first user by neither.
            Assert.Equal(2, (await Unread(Carol, text)).Count);
            Assert.Single(await Unread(Bob, text));
            Assert.Empty(await Unread(Alice, text));
            // The group list comes from the seeded people data, which holds one group for the
            // tenant, named Editors.
            Assert.Equal("Editors", Assert.Single((await notifications.ListAADGroupsAsync(Tenant)).Data).Name);
        }

        [Fact]
        public async Task HistoryIsListedAndAFailedWriteIsRetriedOnce()
        {
            var subscriptionId = Guid.NewGuid().ToString();
            // History is written straight through the repository with the subscription id as
            // ItemId. It is then read back through the subscriptions service, filtered by entity
            // type ES and that id.
            await ObjectFactory.Get<IActionHistoryRepository>().CreateAsync(new ActionHistory { ItemId = subscriptionId, ItemEntityType = "ES", Action = "Touch", TenantId = Tenant, SiteId = Site });
            var history = (await ObjectFactory.Get<IEventSubscriptionsService>().ListSubscriptionHistoryAsync(new ActionHistoryFilter(1, 10, null, "ES", subscriptionId) { TenantId = Tenant, SiteId = Site })).Data;
            Assert.Equal("Touch", Assert.Single(history.Contents).Action);

            // The guideline's item carries the subscription id, so the failure record built from
            // it can be found by filtering on that id.
            var guideline = (await ObjectFactory.Get<INotificationsService>().UpsertItemGuidelineAsync(new ItemNotificationGuideline { TenantId = Tenant, SiteId = Site, Item = new ItemReference { Id = subscriptionId } })).Data;
            var failure = new CosmosFailure(guideline, ContainerExplorer.CommentsContainer.Name, "timeout");
            // The failure record goes into OtherContainer under its own partition key, which is
            // where the listing below finds it.
            await ObjectFactory.Resolve<CosmosDbClient>().UpsertAsync(ContainerExplorer.OtherContainer, failure, failure.PartitionKey);
            var streams = ObjectFactory.Get<IActivityStreamService>();
            var filter = new CosmosFailureFilter(1, 10, null, null, subscriptionId) { TenantId = Tenant, SiteId = Site };
            await streams.RetryCosmosFailureAsync(Assert.Single((await streams.ListCosmosFailuresAsync(filter)).Data.Contents));
            // Listing again finds nothing, so one retry of the single failure removes its record.
            Assert.Empty((await streams.ListCosmosFailuresAsync(filter)).Data.Contents);
        }
    }
}
