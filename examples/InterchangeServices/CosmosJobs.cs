/*
 * Runs the comment, reaction, notification, user and action-history services end to end against
 * Cosmos DB and checks what they return. Run creates the containers and the "tasks" queue and
 * seeds the users container. It then chains the steps with &&, so the first step that fails skips
 * the rest and Run returns false. Each step resolves its service through ObjectFactory, so
 * CompositionRoot.Wire must have run first. Each step also blocks on every Task with Wait, and
 * uses Mistake to print an ApiException's message for a call that should be rejected, rather than
 * let it throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using Newtonsoft.Json.Linq;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Comments;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Reactions;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces.ActivityStreams;
using Zenlatro.Interchange.Core.Interfaces.Comments;
using Zenlatro.Interchange.Core.Interfaces.Notifications;
using Zenlatro.Interchange.Core.Interfaces.Reactions;
using Zenlatro.Interchange.Core.Interfaces.Repository;
using Zenlatro.Interchange.Services.Repository;

namespace Zenlatro.Examples.InterchangeServices
{
    /// <summary>
    /// The comments, reactions, notifications, user lookups and action history on Cosmos DB, as the
    /// web app's controllers call them; the users container holds what the people sync wrote.
    /// </summary>
    public static class CosmosJobs
    {
        /// <summary>
        /// Every seeded row and every service call uses this tenant and site, and the users
        /// container's partition keys are built from Tenant.
        /// </summary>
        public const string Tenant = "contoso";
        public const string Site = "intranet";
        /// <summary>
        /// The sample users act as authors, recipients and moderators below, and SeedPeople writes
        /// each one into the users container.
        /// </summary>
        public static readonly UserId Alice = new UserId("u-alice", "Alice Archer", "alice@contoso.com");
        public static readonly UserId Bob = new UserId("u-bob", "Bob Baker", "bob@contoso.com");
        public static readonly UserId Carol = new UserId("u-carol", "Carol Cole", "carol@contoso.com");

        /// <summary>
        /// GetAwaiter().GetResult() rethrows the task's own exception rather than an
        /// AggregateException, which is what lets Mistake catch ApiException directly.
        /// </summary>
        static T Wait<T>(Task<T> task) => task.GetAwaiter().GetResult();

        /// <summary>The service's error for a mistake it checks, or "accepted".</summary>
        static string Mistake<T>(Func<Task<T>> call)
        {
            // Only ApiException is caught, so any other exception propagates and ends the whole
            // run.
            try
            {
                Wait(call());
                return "accepted";
            }
            catch (ApiException e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Users, their groups and personas in the users container as the people sync's Cosmos
        /// storage writes them (its single container, each entity type's prefix before the tenant).
        /// </summary>
        public static void SeedPeople()
        {
            // Rows go straight into the container through the Cosmos client, not through a
            // service, so they are shaped the way the people sync leaves them.
            var users = ObjectFactory.Resolve<CosmosDbClient>().GetContainer(ContainerExplorer.UsersContainer);
            // Serializes the anonymous row to JSON and stamps its partition key as the type prefix
            // followed by Tenant, e.g. "U-" + Tenant. Upsert overwrites the same id on a rerun
            // instead of failing.
            void Write(string type, object row)
            {
                var document = JObject.FromObject(row);
                document["PartitionKey"] = type + Tenant;
                document["EntityType"] = type;
                Wait(users.UpsertItemAsync(document));
            }
            // Each user row uses the user's Id as id, RowKey and objectId, and the principal name
            // as both userPrincipalName and mail.
            foreach (var u in new[] { Alice, Bob, Carol })
            {
                Write("U-", new { id = u.Id, RowKey = u.Id, objectId = u.Id, displayName = u.Name, userPrincipalName = u.UserPrincipalName, mail = u.UserPrincipalName, preferredLanguage = "en" });
            }
            // One group with two membership rows whose ids join the group id and the user id.
            // RunUsers lists this group and sends to it by its id.
            Write("G-", new { id = "g-editors", RowKey = "g-editors", objectId = "g-editors", displayName = "Editors" });
            Write("UG-", new { id = "g-editors-u-bob", RowKey = "g-editors-u-bob", userId = Bob.Id, groupId = "g-editors" });
            Write("UG-", new { id = "g-editors-u-carol", RowKey = "g-editors-u-carol", userId = Carol.Id, groupId = "g-editors" });
            // A persona row tying Carol to "Moderators" on Site, with SoftDeleted stored as the
            // string "false". RunUsers prints her persona names and sends to this persona by name.
            Write("UP-", new { id = Site + "-moderators-u-carol", RowKey = Site + "-moderators-u-carol", userId = Carol.Id, siteid = Site, personaname = "Moderators", SoftDeleted = "false" });
        }

        public static bool Run()
        {
            // The containers must exist before any repository call, and create-if-not-exists lets
            // reruns pass.
            CompositionRoot.MakeCosmosContainers(ContainerExplorer.CommentsContainer, ContainerExplorer.OtherContainer, ContainerExplorer.UsersContainer);
            // The queue is created in the account from the RemoteStorageConnection setting before
            // any service runs, and CreateIfNotExists makes this harmless on reruns.
            CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection).CreateCloudQueueClient().GetQueueReference("tasks").CreateIfNotExists();
            SeedPeople();
            // A new Guid id keeps this run's item apart from earlier ones, so the per-item counts
            // checked below see only this run's comments and reactions.
            var item = new ItemReferenceBase { Id = Guid.NewGuid().ToString(), Title = "Quarterly results", Url = "http://127.0.0.1/sites/intranet/news/1", ItemType = ItemReferenceBase.ItemTypeItem };
            // A round-trip ISO 8601 start time. The top-item queries use the window from here to
            // one minute after the query, so this run's activity falls inside it.
            var from = DateTime.UtcNow.ToString("o");
            // && short-circuits, so a failing step skips every step after it.
            return RunComments(item, from) && RunReactions(item, from) && RunNotifications() && RunUsers() && RunActionHistory(item);
        }

        /// <summary>
        /// Creates a comment and a reply, edits the first, flags the reply, imports a comment and
        /// deletes the first. It returns true only if the values read back match this sequence.
        /// </summary>
        static bool RunComments(ItemReferenceBase item, string from)
        {
            var comments = ObjectFactory.Get<ICommentsService>();
            // Every comment is in language 1033 on the shared item, and a non-null parentId makes
            // it a reply.
            Comment NewComment(UserId author, string text, string parentId = null) => new Comment
            {
                TenantId = Tenant, SiteId = Site, Item = item, Author = author, ParentId = parentId, Message = new MultilingualText(1033, text)
            };
            var first = Wait(comments.CreateAsync(NewComment(Alice, "Great quarter!"))).Data;
            var reply = Wait(comments.CreateAsync(NewComment(Bob, "Agreed, well done.", first.Id))).Data;
            // The edit is a whole new Comment carrying the first comment's Id, so UpdateAsync
            // receives the complete comment, not just the changed text.
            var edit = NewComment(Alice, "Great quarter, team!");
            edit.Id = first.Id;
            Wait(comments.UpdateAsync(edit));
            // IsNested = false asks for top-level comments only, so the reply appears as
            // ChildCount 1 on the first comment, not as its own entry.
            var top = Wait(comments.ListAsync(new CommentsFilter(1, 10, null, Tenant, Site, item.Id) { IsNested = false })).Data.Contents;
            Console.WriteLine($"Comments on {item.Title}: {string.Join("; ", top.Select(c => $"{c.Author.Name}: {c.Message.Text} ({c.ChildCount} repl{(c.ChildCount == 1 ? "y" : "ies")})"))}; count {Wait(comments.GetItemCommentCount(Site, item.Id)).Data}");

            // ReviewThreshold is 1, and the final check requires the reply to be hidden after this
            // single concern, before any decision is made.
            var abusive = new CommentConcernType { Id = "abusive", TenantId = Tenant, SiteId = Site, ReviewThreshold = 1 };
            abusive.AddTranslation(new MultilingualText(1033, "Abusive"));
            Wait(comments.UpdateConcernTypeAsync(abusive));
            var types = Wait(comments.GetConcernTypesAsync(Tenant, Site, false)).Data;
            var concern = Wait(comments.CreateConcernAsync(new CommentConcern { TenantId = Tenant, SiteId = Site, CommentId = reply.Id },
                new UserConcern { Author = Carol, Concern = "abusive" })).Data;
            var hidden = Wait(comments.GetComment(Site, reply.Id)).Data.IsHidden;
            // Exactly one pending concern is expected for the reply.
            var pending = Wait(comments.ListConcernsAsync(new CommentConcernsFilter(1, 10, null, Tenant, Site, CommentConcernDecision.StatusPending, null, reply.Id))).Data.Contents.Count;
            // The approval is recorded with Carol as processor, and the reply's hidden state is
            // read again afterwards for the printout.
            Wait(comments.DecideCommentConcern(Tenant, Site, concern.Id, new CommentConcernDecision { Status = CommentConcernDecision.StatusApproved, Processor = Carol, CommentConcernTypeId = "abusive" }));
            Console.WriteLine($"Concern types: {string.Join(", ", types.Select(t => t.Id))}; concern {concern.Decision.Status} (reply hidden: {hidden}, pending concerns: {pending}); approved, reply hidden: {Wait(comments.GetComment(Site, reply.Id)).Data.IsHidden}");

            // ImportAsync returns a task id rather than the comments, and that id is used to look
            // up the import state, which must report one item.
            var taskId = Wait(comments.ImportAsync(Alice.Id, Tenant, Site, 1033, new List<Comment> { NewComment(Carol, "Imported comment") })).Data;
            var task = Wait(comments.FindImportTaskStateByIdAsync(Site, taskId)).Data;
            Console.WriteLine($"Import task {task.Name} {task.Id}: {task.ItemCount} comment(s); open import tasks: {Wait(comments.FindImportTaskStatesAsync(Site, false)).Data.Count(t => t.Id == taskId)}");
            // The check expects this item to appear with a Total of 2.
            var topItems = Wait(comments.FindTopCommentedItemsAsync(Site, from, DateTime.UtcNow.AddMinutes(1).ToString("o"), 3)).Data;
            Console.WriteLine($"Top commented items: {string.Join(", ", topItems.Select(t => $"{t.Item.Title} {t.Total}"))}");
            // A comment whose Message is null must come back as an ApiException, and its message
            // is printed in place of "accepted".
            Console.WriteLine($"Comment with no message: {Mistake(() => comments.CreateAsync(NewComment(Alice, null).WithoutMessage()))}");
            // Deleted by its author, after which the item's count is read again for the printout.
            Console.WriteLine($"Deleted: {Wait(comments.DeleteAsync(Site, first.Id, Alice.Id)).Data}; count now {Wait(comments.GetItemCommentCount(Site, item.Id)).Data}");
            return top.Count == 1 && top[0].ChildCount == 1 && hidden && pending == 1 && task.ItemCount == 1 && topItems.Any(t => t.Item.Id == item.Id && t.Total == 2);
        }

        /// <summary>
        /// NewComment always sets a message, so this nulls it afterwards and returns the same
        /// instance for use inside the Mistake call.
        /// </summary>
        static Comment WithoutMessage(this Comment comment)
        {
            comment.Message = null;
            return comment;
        }

        /// <summary>
        /// Imports two positive reaction types, then upserts four reactions from three users, with
        /// Alice reacting twice. The check expects the item's top total to be 3 and two LIKE
        /// authors, so Alice's second upsert must replace her first rather than add another.
        /// </summary>
        static bool RunReactions(ItemReferenceBase item, string from)
        {
            var reactions = ObjectFactory.Get<IReactionsService>();
            Wait(reactions.ImportReactionTypesAsync(new List<ReactionType>
            {
                new ReactionType { Id = "LIKE", CssClass = "fa fa-thumbs-up", IsPositive = true, TenantId = Tenant, SiteId = Site },
                new ReactionType { Id = "LOVE", CssClass = "fa fa-heart", IsPositive = true, TenantId = Tenant, SiteId = Site },
            }));
            Reaction React(UserId author, string type) => new Reaction { TenantId = Tenant, SiteId = Site, Item = item, Author = author, ReactionTypeId = type };
            Wait(reactions.UpsertItemReactionAsync(React(Alice, "LOVE")));
            Wait(reactions.UpsertItemReactionAsync(React(Alice, "LIKE")));
            Wait(reactions.UpsertItemReactionAsync(React(Bob, "LIKE")));
            Wait(reactions.UpsertItemReactionAsync(React(Carol, "LOVE")));
            // Passing Alice's id asks for her own reaction type alongside the counts per type, and
            // it is printed as UserReactionTypeId.
            var counts = Wait(reactions.GetReactionCountsAsync(Tenant, Site, item.Id, Alice.Id, true)).Data;
            // The LIKE authors expected here are Alice and Bob.
            var likers = Wait(reactions.GetItemReactionAuthorsAsync(Site, item.Id, "LIKE", 1, 10)).Data.Contents;
            var top = Wait(reactions.FindTopReactedItemsAsync(Site, from, DateTime.UtcNow.AddMinutes(1).ToString("o"), 3)).Data;
            Console.WriteLine($"Reaction types: {string.Join(", ", Wait(reactions.GetReactionTypesAsync(Tenant, Site)).Data.Select(t => t.Id))}; counts {string.Join(", ", counts.CountsByType.Select(c => $"{c.ReactionType.Id} {c.Total}"))} (Alice: {counts.UserReactionTypeId})");
            Console.WriteLine($"Liked by: {string.Join(", ", likers.Select(u => u.Name))}; top reacted: {string.Join(", ", top.Select(t => $"{t.Item.Title} {t.Total}"))}");
            // A reaction with a null author must be rejected with an ApiException.
            Console.WriteLine($"Reaction with no author: {Mistake(() => reactions.UpsertItemReactionAsync(React(null, "LIKE")))}");
            return likers.Count == 2 && top.Any(t => t.Item.Id == item.Id && t.Total == 3);
        }

        /// <summary>
        /// Succeeds only if Alice has unread notifications at this point. Nothing here creates one,
        /// so they must come from the earlier steps.
        /// </summary>
        static bool RunNotifications()
        {
            var notifications = ObjectFactory.Get<INotificationsService>();
            // This filter, with false, is the one the printout reports as unread. The later filter
            // with null in its place counts what is left after deletion.
            var filter = new NotificationsFilter(1, 10, null, Tenant, Site, Alice.Id, false, null);
            var unread = Wait(notifications.ListAsync(filter)).Data.Contents;
            Console.WriteLine($"Alice's unread notifications: {string.Join("; ", unread.Select(n => $"{n.Type} from {n.Sender?.Name}"))}");
            // The same unread ids are marked as read, and the count through the first filter is
            // printed again.
            Console.WriteLine($"Mark as read: {Wait(notifications.MarkAsReadByRecipientAsync(Site, Alice.Id, new HashSet<string>(unread.Select(n => n.Id)))).Data}; unread now {Wait(notifications.CountAsync(filter)).Data.Total}");
            Console.WriteLine($"Delete: {Wait(notifications.DeleteByRecipientAsync(Site, Alice.Id, new HashSet<string>(unread.Select(n => n.Id)))).Data}; left {Wait(notifications.CountAsync(new NotificationsFilter(1, 10, null, Tenant, Site, Alice.Id, null, null))).Data.Total}");
            // A notification with no recipient must be rejected.
            Console.WriteLine($"Notification with no recipient: {Mistake(() => notifications.CreateAsync(new Notification { TenantId = Tenant, SiteId = Site, Type = NotificationType.Message.Label, Message = new TextTranslations().AddTranslation(new MultilingualText(1033, "Hello")) }, true))}");
            return unread.Count > 0;
        }

        /// <summary>
        /// Reads the seeded group and users back and sends one notice to a persona and one to a
        /// group. It succeeds if the Editors group is listed.
        /// </summary>
        static bool RunUsers()
        {
            var notifications = ObjectFactory.Get<INotificationsService>();
            var users = ObjectFactory.Get<IUsersRepository>();
            var groups = Wait(notifications.ListAADGroupsAsync(Tenant)).Data;
            // Bob is looked up with a principal name cased differently from the seeded one. If
            // nothing is found, ?. prints a blank name instead of throwing.
            Console.WriteLine($"Groups: {string.Join(", ", groups.Select(g => g.Name))}; Bob by name: {Wait(users.FindUserBase(Tenant, "BOB@contoso.com"))?.Name}; Carol in full: {string.Join(", ", Wait(users.FindUserFull(Tenant, Site, null, "carol@contoso.com")).PersonaNames)}");
            var notice = new Notification { TenantId = Tenant, SiteId = Site, Type = NotificationType.Message.Label, Message = new TextTranslations().AddTranslation(new MultilingualText(1033, "Please review the new policy.")), Sender = ActivityActor.Zenlatro };
            // The persona is addressed by its name and the group by its id.
            Console.WriteLine($"To persona Moderators: {Wait(notifications.CreateForPersonasBatch(notice, new HashSet<string> { "Moderators" })).Data}; to group Editors: {Wait(notifications.CreateForGroupsBatch(notice, new HashSet<string> { "g-editors" })).Data}");
            // An empty tenant must be rejected.
            Console.WriteLine($"Groups of no tenant: {Mistake(() => notifications.ListAADGroupsAsync(""))}");
            return groups.Any(g => g.Name == "Editors");
        }

        /// <summary>
        /// Writes a history row for a new subscription id and reads it back through the event
        /// subscription service. It then records a change-feed failure directly, lists it and
        /// retries it.
        /// </summary>
        static bool RunActionHistory(ItemReferenceBase item)
        {
            var history = ObjectFactory.Get<IActionHistoryRepository>();
            var cosmos = ObjectFactory.Resolve<CosmosDbClient>();
            var subscriptionId = Guid.NewGuid().ToString();
            // ItemEntityType "ES" must match the "ES" in the filter below, or the row would not be
            // listed.
            Wait(history.CreateAsync(new ActionHistory { ItemId = subscriptionId, ItemEntityType = "ES", Action = ActionHistory.ActionCreate, Actor = Alice.Name, WasSuccessful = true, TenantId = Tenant, SiteId = Site, Message = "created" }));
            var listed = Wait(ObjectFactory.Get<IEventSubscriptionsService>().ListSubscriptionHistoryAsync(new ActionHistoryFilter(1, 10, null, "ES", subscriptionId) { TenantId = Tenant, SiteId = Site })).Data.Contents;
            Console.WriteLine($"Subscription history: {string.Join("; ", listed.Select(h => $"{h.Action} by {h.Actor}"))}");

            // A write of the change feed that failed, as its processor records it.
            var guideline = Wait(ObjectFactory.Get<INotificationsService>().UpsertItemGuidelineAsync(new ItemNotificationGuideline { TenantId = Tenant, SiteId = Site, Item = new ItemReference { Id = item.Id, Title = item.Title, Url = item.Url, ItemType = item.ItemType } })).Data;
            // Wraps the guideline just upserted as the failed document, with the comments
            // container as the place the write failed and "timeout" as the message.
            var failure = new CosmosFailure(guideline, ContainerExplorer.CommentsContainer.Name, "timeout");
            // Written with its own PartitionKey into the other container, which is where the
            // failure listing reads.
            Wait(cosmos.UpsertAsync(ContainerExplorer.OtherContainer, failure, failure.PartitionKey));
            var streams = ObjectFactory.Get<IActivityStreamService>();
            // Filtering on FailedId narrows the list to this one failure.
            var failures = Wait(streams.ListCosmosFailuresAsync(new CosmosFailureFilter(1, 10, null, null, failure.FailedId) { TenantId = Tenant, SiteId = Site })).Data.Contents;
            Console.WriteLine($"Cosmos failures: {string.Join("; ", failures.Select(f => $"{f.FailedContainerName}/{f.FailedId}: {f.Message}"))}; retry: {Wait(streams.RetryCosmosFailureAsync(failures[0])).Data}");
            // A failure for the item id "gone", which was never upserted, so its retry is expected
            // to be refused and the error printed.
            var missing = new CosmosFailure(new ItemNotificationGuideline { TenantId = Tenant, SiteId = Site, Item = new ItemReference { Id = "gone" } }, ContainerExplorer.CommentsContainer.Name, "timeout");
            Console.WriteLine($"Retry of a document that is gone: {Mistake(() => streams.RetryCosmosFailureAsync(missing))}");
            return listed.Count == 1 && failures.Count == 1;
        }
    }
}
