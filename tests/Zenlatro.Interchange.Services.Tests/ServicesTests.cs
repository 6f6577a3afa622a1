/*
 * Integration tests that drive the Interchange services against live endpoints: a SharePoint site
 * at the loopback address, Azure blob, queue and table storage reached through
 * AppSettings.RemoteStorageConnection, and the crypto service held by AppManager. Each test builds
 * its own resources with the per-class Run suffix in their names, calls the service, and reads the
 * result back through the service or the storage client. The tenant settings test swaps the global
 * AppManager.AppSettingsConfigSection for a Settings layer and restores it in a finally block, so
 * later tests see the host's settings again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.Queue;
using Microsoft.SharePoint.Client;
using Xunit;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Interfaces;
using Zenlatro.Examples.InterchangeServices;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Services.Core;
using Zenlatro.Interchange.Services.OAuth2;
using Zenlatro.Interchange.Services.Storage;

namespace Zenlatro.Interchange.Services.Tests
{
    public class ServicesTests
    {
        /// <summary>
        /// Eight hex digits of a fresh GUID, fixed once per class load and appended to site URLs,
        /// users, blob paths, queues, containers and table values, so each run works on names of
        /// its own.
        /// </summary>
        static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// A static constructor runs before the first test of the class starts, so Wire happens
        /// once for all the tests here.
        /// </summary>
        static ServicesTests()
        {
            CompositionRoot.Wire();
        }

        [Fact]
        public void ListItemIsAddedOnceAndReadBack()
        {
            var siteUrl = "http://127.0.0.1/sites/tests" + Run;
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            // Lists.Add only queues the request and ExecuteQuery sends it, so the Tasks list
            // exists before the service is asked to write to it.
            using (var ctx = new ClientContext(siteUrl))
            {
                ctx.Web.Lists.Add(new ListCreationInformation { Title = "Tasks" });
                ctx.ExecuteQuery();
            }
            // The service is fetched from the factory, then pointed at the new site and given its
            // credential through properties before any call.
            var lists = ObjectFactory.Get<IListService>();
            lists.SpCurrentSiteUrl = siteUrl;
            lists.SpAccessToken = "Credential {\"UserName\":\"editor\",\"Password\":\"p\",\"Domain\":\"D\"}";
            var columns = new Dictionary<string, string> { { "Title", "Plan" } };

            // Title serves as both the selector field and the column written, with the value Plan;
            // the returned id is a string, compared below with the item's Id.
            var id = lists.AddListContent("Tasks", "Title", "Plan", columns, languageNeutralQuery: true);

            // Filters on Title = Plan and fetches only ID and Title; Single fails the test if the
            // add wrote no item or more than one.
            var items = lists.GetItemsFromList("Tasks", new Dictionary<string, string> { { "Title", "Plan" } }, new List<string> { "ID", "Title" }, languageNeutralQuery: true);
            Assert.Equal(id, items.Cast<ListItem>().Single().Id.ToString());
            // The selector is a uniqueness key: a second item with the same title is refused.
            Assert.Throws<InvalidOperationException>(() => lists.AddListContent("Tasks", "Title", "Plan", columns, languageNeutralQuery: true));
        }

        [Fact]
        public void AesCryptoRoundTripsWithTheSalt()
        {
            // Three checks follow: the cipher differs from the plain text, a different salt gives
            // a different cipher, and the same salt turns it back.
            var cipher = AppManager.CryptoService.Encrypt("client-secret", "session-1");
            Assert.NotEqual("client-secret", cipher);
            Assert.NotEqual(cipher, AppManager.CryptoService.Encrypt("client-secret", "session-2"));
            Assert.Equal("client-secret", AppManager.CryptoService.Decrypt(cipher, "session-1"));
        }

        [Fact]
        public void AesCryptoGivesTheSameValueAndSaltANewCipherEachTime()
        {
            var first = AppManager.CryptoService.Encrypt("client-secret", "session-1");
            var second = AppManager.CryptoService.Encrypt("client-secret", "session-1");
            // Equal input and salt still give two different ciphers, and the second one decrypts,
            // so the per-call difference does not lose the value.
            Assert.NotEqual(first, second);
            Assert.Equal("client-secret", AppManager.CryptoService.Decrypt(second, "session-1"));
            // A value encrypted before each value had its own IV still decrypts.
            Assert.Equal("p", AppManager.CryptoService.Decrypt("hiEA235x/fvDpRtVTv6dYm==", AppSettings.UnSecuredSecretKey));
        }

        [Fact]
        public async Task TokenStoreKeepsOneLiveLoginPerUser()
        {
            var store = new AzureTableTokenStore();
            var user = "user" + Run;
            // AddAsync reports with its bool whether the login was stored; the token expires an
            // hour ahead, so it is still live during the test.
            Assert.True(await store.AddAsync(new UserToken { UserId = user, SessionId = "s1" + Run, SharePointToken = "sp-token", ExpireAt = DateTime.Now.AddHours(1) }));

            // The token is read back by the same pair of user and session id it was stored under.
            var token = await store.GetAsync(new UserTokenQueryContext { UserId = user, SessionId = "s1" + Run });
            Assert.Equal("sp-token", token.SharePointToken);
            // AllowedLogins is 1: a second live session for the same user is refused.
            Assert.False(await store.AddAsync(new UserToken { UserId = user, SessionId = "s2" + Run, SharePointToken = "x", ExpireAt = DateTime.Now.AddHours(1) }));
        }

        [Fact]
        public void BlobFileServiceWritesAndReadsText()
        {
            var files = new AzureBlobService();
            var path = "tenants/" + Run + "/settings.json";
            // Write, check, read back, delete, then check again: Exists must turn false once the
            // blob is deleted.
            files.WriteAllText("{\"a\":1}", path);
            Assert.True(files.Exists(path));
            Assert.Equal("{\"a\":1}", files.ReadAllText(path));
            files.Delete(path);
            Assert.False(files.Exists(path));
        }

        [Fact]
        public void TenantSettingsAddedAfterAMissAreRead()
        {
            // A container per run, created before the settings point at it, so the tenant lookup
            // reads an existing but empty container.
            var container = CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection).CreateCloudBlobClient().GetContainerReference("tenants" + Run);
            container.CreateIfNotExists();
            var host = AppManager.AppSettingsConfigSection;
            // The container of the tenants' files, which Authentication reads when it is first used.
            AppManager.AppSettingsConfigSection = new Settings(host)
            {
                ["zenlatro:ActivityStream:HostedAzureStorageConnectionString"] = AppSettings.RemoteStorageConnection,
                ["zenlatro:ActivityStream:HostedBlobContainer"] = container.Name
            };
            // The finally block puts the host's settings back even when an assertion fails, since
            // AppSettingsConfigSection is shared by every test.
            try
            {
                var tenant = "tenant" + Run;
                // No blob named after the tenant exists yet, so the first lookup returns null.
                Assert.Null(Authentication.GetTenantConfig(tenant));
                container.GetBlockBlobReference(tenant + ".json").UploadText("{\"ClientId\":\"app-" + Run + "\"}");
                // After the upload the same tenant is found, so the earlier miss is not kept and
                // answered again.
                Assert.Equal("app-" + Run, Authentication.GetTenantConfig(tenant).ClientId);
            }
            finally
            {
                AppManager.AppSettingsConfigSection = host;
            }
        }

        [Fact]
        public async Task QueueMessagesAreCountedReceivedAndDeleted()
        {
            var name = "tasks-" + Run;
            // The queue is created through the storage client before the service adds to it.
            CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection).CreateCloudQueueClient().GetQueueReference(name).CreateIfNotExists();
            var queues = new AzureQueueService();
            await queues.AddMessageAsync(name, "{\"job\":1}");
            // One message is counted after one add; after the delete below the count is zero.
            Assert.Equal(1, await queues.GetMessageCount(name));

            // GetMessageAsync returns an object; the cast exposes AsString and the received
            // message needed for the delete.
            var message = (CloudQueueMessage)await queues.GetMessageAsync(name);
            Assert.Equal("{\"job\":1}", message.AsString);
            // Deleting takes the message as it was received, since an Azure queue delete uses the
            // pop receipt handed out with it.
            await queues.DeleteMessageAsync(name, message);
            Assert.Equal(0, await queues.GetMessageCount(name));
        }

        [Fact]
        public async Task TableRowsAreMergedAndFiltered()
        {
            var tables = new AzureTableStorage();
            // The table is named in AppSettings and not per run, which is why both rows sit under
            // the Run partition and carry the Run suffix in City.
            var name = AppSettings.GetPeopleDataEntity().Distribution;
            await tables.InsertOrMergeDataAsync(name, new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "PartitionKey", Run }, { "RowKey", "1" }, { "City", "Oslo" + Run } },
                new Dictionary<string, object> { { "PartitionKey", Run }, { "RowKey", "2" }, { "City", "Rome" + Run } }
            });

            // Equality filter on City; only this run's Rome row matches, so Single holds even with
            // rows from other runs in the table.
            var criteria = new GenericPropertyQueryCriteria { SourceName = name, Filter = new StringPropertyExpression("City").EqualTo("Rome" + Run) };
            var result = await tables.SearchAsync(criteria);
            Assert.Equal("Rome" + Run, result.RelevantResults.Single()["City"]);
        }

        /// <summary>The host's settings with some added.</summary>
        internal class Settings : Dictionary<string, string>, IAppSettingsConfigSection
        {
            /// <summary>
            /// The settings that any key not held here is read from.
            /// </summary>
            private readonly IAppSettingsConfigSection host;

            public Settings(IAppSettingsConfigSection host) => this.host = host;

            /// <summary>
            /// An entry added to this dictionary wins and any other key goes to the host, so the
            /// layer changes only the keys it holds.
            /// </summary>
            public string Get(string key) => TryGetValue(key, out var value) ? value : host.Get(key);
        }
    }
}
