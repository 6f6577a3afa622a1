/*
 * Runs the PeopleSync sync job and its storage sources against the parts' sample configurations,
 * then reads back what they left in the stage queues or in storage. Each test loads its
 * configuration through Samples.Load, which gives it a tenant and a table prefix of its own. Where
 * the job or a source writes storage, the test calls ProvisionSchema first, so the tables exist
 * when SyncTask, BookmarkAdmin or a storage source touches them. Queue output is collected with
 * Drain, and the expected values come from the user and group ids the OktaFixture serves.
 */
using Azure.Data.Tables;
using Azure.Storage.Queues;
using Microsoft.Azure.Cosmos;
using Zenlatro.Common.Entities;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Implementation;
using Zenlatro.PeopleSync.Okta;

namespace Zenlatro.PeopleSync.Storage.Tests;

/// <summary>
/// The console's sync job (what its TaskFactory starts: SyncTask per environment) on the parts'
/// sample configurations, after the console's ProvisionSchema; the plug-ins are loaded by the
/// names the configurations give.
/// The class runs alone: one case switches the process's time zone, which other classes' dates would read.
/// </summary>
[Collection(nameof(SyncTests))]
public class SyncTests(OktaFixture okta) : IClassFixture<OktaFixture>
{
    /// <summary>
    /// Collects every message currently visible on one stage queue, named as the configured queue
    /// name plus "-usersync", "-groupsync" or "-membershipsync", and parses each body as JSON.
    /// </summary>
    private static List<JObject> Drain(Configuration config, string stage)
    {
        var queue = new QueueClient(config.StorageConfiguration.AzureStorageConnectionString, $"{config.StorageConfiguration.QueueName}-{stage}");
        var messages = new List<JObject>();
        // Receiving does not delete a message but hides it for the visibility timeout, so each
        // call returns unseen messages until an empty batch ends the loop; 32 is the most one
        // receive may ask for. A later Drain within that timeout sees none of these again, which
        // is how the flat-file test discards its first run's memberships.
        for (var batch = queue.ReceiveMessages(32).Value; batch.Length > 0; batch = queue.ReceiveMessages(32).Value)
            messages.AddRange(batch.Select(m => JObject.Parse(m.Body.ToString())));
        return messages;
    }

    [Fact]
    public async Task OktaUsersGroupsAndMembershipsAreQueued()
    {
        var config = Samples.Load("config.okta.json", okta, out var tenant);
        ProvisionSchema.CreateIfNotExists(config);

        // The job's whole output for environment "dev" is the messages it puts on the stage
        // queues.
        await new SyncTask(config, "dev").Run();

        // The 205 users span two pages of 200, so equality with every fixture id shows the second
        // page was followed; the ids are zero-padded, so sorting restores the fixture's order.
        var users = Drain(config, "usersync").Select(m => (string)m["Action"]["Content"]["objectId"]).ToList();
        Assert.Equal(okta.UserIds, users.OrderBy(u => u));
        // OfType drops any message whose Content is not a JSON object.
        var groups = Drain(config, "groupsync").Select(m => m["Action"]["Content"]).OfType<JObject>().Select(c => (string)c["displayName"]);
        Assert.Equal(["Engineering", "Operations"], groups.OrderBy(g => g));
        // Each membership reads as members:alias; the fixture puts 00u0000 and 00u0001 in 00g1eng
        // and 00u0204 in 00g2ops, giving the three expected strings.
        var memberships = Drain(config, "membershipsync").Select(m => m["Action"]["Content"]).OfType<JObject>()
            .Select(c => $"{c["members"]}:{c[Zenlatro.Common.Constants.EntityDirectoryAlias]}");
        Assert.Equal(["00g1eng:00u0000", "00g1eng:00u0001", "00g2ops:00u0204"], memberships.OrderBy(m => m));
    }

    [Fact]
    public void OktaUserListingOnAClockAheadOfUtcEndsWithALinkFilteredFromItsUtcTime()
    {
        var config = Samples.Load("config.okta.json", okta, out var tenant);
        var source = new OktaSource(Utility.GetSyncRequest(config, "dev", tenant, false));
        // One second earlier, so that a link time cut to whole seconds still falls at or after
        // this start.
        var started = DateTime.UtcNow.AddSeconds(-1);
        // A server whose clock runs 14 hours ahead of UTC.
        var zone = Environment.GetEnvironmentVariable("TZ");
        // Kiritimati runs at UTC+14; on Unix .NET takes the local zone from TZ, and
        // ClearCachedData makes TimeZoneInfo.Local read it again.
        Environment.SetEnvironmentVariable("TZ", "Pacific/Kiritimati");
        TimeZoneInfo.ClearCachedData();
        QueryResult page;
        try
        {
            // Pages until HasMore is false; the last page's Link is where the next listing would
            // start.
            page = source.QueryUsers("users", "", [], []);
            while (page.HasMore)
                page = source.QueryUsers("users", page.Link, [], []);
        }
        finally
        {
            // Restored in finally so a failed listing cannot leave later tests on the +14 clock; a
            // null value removes TZ if it had not been set.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }

        // The link the next listing starts from asks for the users updated since this one ended.
        var filter = System.Web.HttpUtility.ParseQueryString(new Uri(page.Link).Query)["filter"];
        // The time is the first quoted value in the filter and must lie between the start and now
        // in UTC; a time read off the +14 local clock would land about 14 hours late.
        Assert.InRange(DateTime.Parse(filter.Split('"')[1], null, System.Globalization.DateTimeStyles.AdjustToUniversal), started, DateTime.UtcNow);
    }

    [Fact]
    public async Task FlatFileMembershipOfAGroupOnlyTheFirstRunReadIsQueuedWithTheStoredGroup()
    {
        var config = Samples.Load("config.json", okta, out var tenant);
        ProvisionSchema.CreateIfNotExists(config);
        await new SyncTask(config, "dev").Run();

        // The group as a reader of the group queue stores it, with the group metadata a membership reads.
        var group = Drain(config, "groupsync").Select(m => m["Action"]["Content"]).OfType<JObject>().Single();
        var request = Utility.GetSyncRequest(config, "dev", tenant, false);
        // The stored row copies the group message and adds id from objectId and upn from
        // displayName; MergeData then writes it to the Groups table under this tenant.
        var stored = group.ToObject<Dictionary<string, object>>();
        stored["id"] = (string)group["objectId"];
        stored["upn"] = (string)group["displayName"];
        Utility.GetStorageSource(request.SyncConfiguration, request, request.StorageConfiguration.TableName.Groups, string.Empty).MergeData(tenant, stored, request);
        // Discards the first run's membership messages, so the next Drain holds only the second
        // run's.
        Drain(config, "membershipsync");

        // The next file lists the group's memberships (with the group's name) but not the group.
        var people = JObject.Parse(File.ReadAllText(config.StorageConfiguration.ExternalConnection.UploadPath));
        // With groups emptied and each link given the group's name, the second run can only get
        // the group from the row stored above.
        people["groups"] = new JArray();
        foreach (var link in people["usertogroups"])
            link["groupName"] = group["displayName"];
        // A fresh temp file, so the sample's upload file stays as the other tests read it.
        config.StorageConfiguration.ExternalConnection.UploadPath = Path.GetTempFileName();
        File.WriteAllText(config.StorageConfiguration.ExternalConnection.UploadPath, people.ToString());
        await new SyncTask(config, "dev").Run();

        // Only actions with ActionType 0 are compared; each becomes alias:members:entity id.
        var memberships = Drain(config, "membershipsync").Select(m => m["Action"]).OfType<JObject>().Where(a => (int)a["ActionType"] == 0).Select(a => a["Content"])
            .Select(c => $"{c[Zenlatro.Common.Constants.EntityDirectoryAlias]}:{c["members"]}:{c[Zenlatro.Common.Constants.EntityId]}");
        // The stored id equals the group's objectId here, so each expected string is user id, then
        // group id twice.
        Assert.Equal(people["usertogroups"].Select(l => $"{l["userId"]}:{group["objectId"]}:{stored["id"]}"), memberships.OrderBy(m => m));
    }

    [Fact]
    public async Task SyncIntoCassandraKeepsItsBookmarks()
    {
        var config = Samples.Load("config.cassandra.json", okta, out var tenant);
        ProvisionSchema.CreateIfNotExists(config);
        // Taken before the run, so a bookmark written during it falls in range.
        var started = DateTime.UtcNow;

        await new SyncTask(config, "dev").Run();

        var bookmarks = new BookmarkAdmin(Utility.GetSyncRequest(config, "dev", tenant, false));
        var lastSync = bookmarks.GetBookmark(tenant, SyncEntities.User);
        // A missing bookmark becomes DateTime.MinValue and fails the range check.
        Assert.InRange(lastSync.GetValueOrDefault(), started, DateTime.UtcNow);
        // The group bookmark must equal the user one, and no sync start may remain once the run
        // ends.
        Assert.Equal(lastSync, bookmarks.GetBookmark(tenant, SyncEntities.Group));
        Assert.Null(bookmarks.GetSyncStart(tenant));
    }

    [Fact]
    public void DeletingOneAppsPersonaBookmarkLeavesTheOthers()
    {
        var config = Samples.Load("config.cassandra.json", okta, out var tenant);
        ProvisionSchema.CreateIfNotExists(config);
        var bookmarks = new BookmarkAdmin(Utility.GetSyncRequest(config, "dev", tenant, false));
        // Same key under two apps, so the delete must pick its rows by app as well as by key.
        bookmarks.SetBookmark(tenant, "app1", "persona:hr", "one");
        bookmarks.SetBookmark(tenant, "app2", "persona:hr", "two");

        bookmarks.DeletePersonaSettings(tenant, "app1", "hr");

        // A deleted bookmark reads back as an empty string.
        Assert.Equal("", bookmarks.GetBookmark(tenant, "app1", "persona:hr"));
        Assert.Equal("two", bookmarks.GetBookmark(tenant, "app2", "persona:hr"));
    }

    [Fact]
    public void DeletingAGroupFromCassandraLeavesItsMembersInOtherGroups()
    {
        var config = Samples.Load("config.cassandra.json", okta, out var tenant);
        ProvisionSchema.CreateIfNotExists(config);
        var request = Utility.GetSyncRequest(config, "dev", tenant, false);
        var groups = Utility.GetStorageSource(request.SyncConfiguration, request, request.StorageConfiguration.TableName.Groups, string.Empty);
        var userGroups = Utility.GetStorageSource(request.SyncConfiguration, request, request.StorageConfiguration.TableName.UserGroups, string.Empty);
        // One user, 00u0000, joins both groups: the partition key is the group id and the row key
        // is the user id.
        foreach (var group in new[] { "00g1eng", "00g2ops" })
            userGroups.MergeData(tenant, new Dictionary<string, object> { ["PartitionKey"] = group, ["RowKey"] = "00u0000", ["groupId"] = group }, request);

        groups.DeleteEntity(tenant, "00g1eng", "groups", request);

        // A missing row comes back as an empty dictionary; columns read back under lower-case
        // names, hence "groupid".
        Assert.Empty((Dictionary<string, object>)userGroups.GetData("00g1eng", "00u0000", request));
        Assert.Equal("00g2ops", ((Dictionary<string, object>)userGroups.GetData("00g2ops", "00u0000", request)).GetValueOrDefault("groupid"));
    }

    [Fact]
    public async Task CassandraBatchMergeWritesToTheTableItIsGiven()
    {
        var config = Samples.Load("config.cassandra.json", okta, out var tenant);
        ProvisionSchema.CreateIfNotExists(config);
        var request = Utility.GetSyncRequest(config, "dev", tenant, false);
        var users = Utility.GetStorageSource(request.SyncConfiguration, request, request.StorageConfiguration.TableName.Users, string.Empty);
        var userGroups = Utility.GetStorageSource(request.SyncConfiguration, request, request.StorageConfiguration.TableName.UserGroups, string.Empty);

        // The call is made on the users source but names userGroups and "usergroups" as its
        // target; the asserts check that the row lands in the target and nowhere in users.
        await users.MergeBatchDataAsync(tenant, [new Dictionary<string, object> { ["PartitionKey"] = "00g1eng", ["RowKey"] = "00u0000", ["groupId"] = "00g1eng" }], request, userGroups, "usergroups");

        Assert.Equal("00g1eng", ((Dictionary<string, object>)userGroups.GetData("00g1eng", "00u0000", request)).GetValueOrDefault("groupid"));
        Assert.Empty((Dictionary<string, object>)users.GetData("00g1eng", "00u0000", request));
    }

    [Fact]
    public async Task PreferencesSyncIntoCassandraUsers()
    {
        var config = Samples.Load("config.cassandra.json", okta, out var tenant);
        ProvisionSchema.CreateIfNotExists(config);
        // The preference sync takes its request from GraphPreferencesSettings, whose tenant
        // Samples.Load also set to this run's tenant.
        var request = config.GraphPreferencesSettings.SyncRequests[0];
        var users = Utility.GetStorageSource(request.SyncConfiguration, request, request.StorageConfiguration.TableName.Users, string.Empty);
        users.InsertOrReplace(tenant, "users", new JObject { ["objectId"] = "00u0000", ["userPrincipalName"] = "ada@contoso.example" }, request);
        var preferences = new TableClient(config.StorageConfiguration.AzureStorageConnectionString, "akuserpreferences");
        preferences.CreateIfNotExists();
        // The preference row's partition key is the tenant plus "all" and its row key is the user
        // principal name, the only link to the user row written above.
        preferences.UpsertEntity(new TableEntity(tenant + "all", "ada@contoso.example") { ["Preferences"] = "{\"aklanguageid\":\"1036\"}" });

        await new SyncUserPreferences(request, "dev").Run();

        var user = (Dictionary<string, object>)users.GetData(tenant, "00u0000", request);
        // The preference value arrives as a string column on the user row, and the principal name
        // is kept.
        Assert.Equal("1036", user["aklanguageid"]);
        Assert.Equal("ada@contoso.example", user["userprincipalname"]);
    }
}

/// <summary>
/// DisableParallelization makes xUnit run this collection apart from every other collection.
/// </summary>
[CollectionDefinition(nameof(SyncTests), DisableParallelization = true)]
public class SyncTestsCollection;
