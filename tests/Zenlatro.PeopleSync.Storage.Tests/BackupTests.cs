/*
 * Runs the backup entry point, ProvisionSchema.RunBackup, against Azurite with the sample backup
 * configuration. NewBackup makes a fresh source container of named text blobs and a fresh backup
 * container name, and narrows the one included subscription to that container in account
 * devstoreaccount1. The copy tests read the backup container with a flat listing and expect blobs
 * under subscription id / local date / account / container. The resource-group test puts an
 * HttpListener relay in front of Resource Manager that refuses every other subscription. The VM
 * tests write an applicationHost.config under a temp windir, run the VM backup assembly and open
 * the single zip it uploads.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Azure.Data.Tables;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Xunit;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;

namespace Zenlatro.PeopleSync.Storage.Tests;

/// <summary>
/// The backups as the console's /SyncBackup runs them: the Azure backup with its sample configuration, which signs in and
/// lists the storage accounts at the sign-in stand-in (stubs/EntraGraph on 5443, its sample data) and copies the listed
/// Azurite account; the VM backup on IIS sites that the IIS stand-in reads from %windir%.
/// </summary>
public class BackupTests
{
    /// <summary>
    /// A container of its own in Azurite with these blobs (each holding its name without extension), and the sample backup
    /// configuration set to copy the stand-in's account whose key is Azurite's, that container of it alone, into a backup
    /// container of its own.
    /// </summary>
    private static async Task<(CloudBlobClient Client, CloudBlobContainer Source, Configuration Config, string Backup)> NewBackup(params string[] blobs)
    {
        // UseDevelopmentStorage=true is the storage SDK's shorthand for the local emulator
        // account; the tests also read the backup container through this client.
        var client = CloudStorageAccount.Parse("UseDevelopmentStorage=true").CreateCloudBlobClient();
        // Twelve random hex digits keep each test's containers apart.
        var source = client.GetContainerReference("src" + Guid.NewGuid().ToString("N")[..12]);
        await source.CreateIfNotExistsAsync();
        foreach (var blob in blobs)
            await source.GetBlockBlobReference(blob).UploadTextAsync(Path.GetFileNameWithoutExtension(blob));
        var config = Samples.Load("config.backup.json", null, out _);
        // The chained assignment sets the config's backup container and also hands the same name
        // back to the caller.
        var backup = config.BackupSettings.BackupContainerName = "bak" + Guid.NewGuid().ToString("N")[..12];
        // Account and container are joined by "~"; Single throws unless the sample has exactly one
        // included subscription.
        config.BackupSettings.IncludeSubscription.Single().StorageAccountAndContainer = "devstoreaccount1~" + source.Name;
        return (client, source, config, backup);
    }

    [Fact]
    public async Task AccountContainerIsCopiedUnderTheBackupPrefix()
    {
        var (client, source, config, backup) = await NewBackup("top.txt", "folder/inner.txt");
        var subscription = config.BackupSettings.IncludeSubscription.Single();

        ProvisionSchema.RunBackup(config);

        var copied = client.GetContainerReference(backup).ListBlobs(useFlatBlobListing: true).Cast<CloudBlockBlob>().ToList();
        // Expected layout: subscription id, today's local date, account, container, then the
        // blob's own path, so folder/inner.txt keeps its folder.
        var prefix = $"{subscription.SubscriptionId}/{DateTime.Now:yyyy-MM-dd}/devstoreaccount1/{source.Name}";
        // Ordered by name, "folder/inner.txt" comes before "top.txt", matching the expected order.
        Assert.Equal([$"{prefix}/folder/inner.txt", $"{prefix}/top.txt"], copied.Select(b => b.Name).OrderBy(n => n));
        Assert.Equal("inner", await copied.First(b => b.Name.EndsWith("inner.txt")).DownloadTextAsync());
    }

    [Fact]
    public async Task AnAccountExcludedWithoutContainersIsNotCopied()
    {
        var (client, _, config, backup) = await NewBackup("top.txt");
        // The account is named without "~container", so the exclusion covers it whole; the backup
        // container is then expected never to be created.
        config.BackupSettings.ExcludeSubscription.Single().StorageAccountAndContainer = "devstoreaccount1";

        ProvisionSchema.RunBackup(config);

        Assert.False(await client.GetContainerReference(backup).ExistsAsync());
    }

    [Fact]
    public async Task AFailedResourceGroupListingSkipsOnlyItsSubscription()
    {
        var (client, source, config, backup) = await NewBackup("top.txt");
        var subscription = config.BackupSettings.IncludeSubscription.Single();
        // Resource Manager through a loopback relay to the stand-in that refuses the other subscriptions' resource groups (403).
        var port = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the system pick a free port; the listener is stopped straight
        // after, so only its number is used for the relay.
        port.Start();
        var relay = new HttpListener { Prefixes = { $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/" } };
        port.Stop();
        relay.Start();
        var management = config.BackupSettings.AzureManagementUri;
        // The original management address is kept in management so the relay can forward to it.
        config.BackupSettings.AzureManagementUri = relay.Prefixes.Single();
        // The loop runs until relay.Stop; GetContextAsync then throws inside the discarded task,
        // which ends it.
        _ = Task.Run(async () =>
        {
            using var http = new HttpClient();
            while (true)
            {
                var context = await relay.GetContextAsync();
                var path = context.Request.Url!.PathAndQuery.TrimStart('/');
                // A path under any other subscription gets 403; other paths, such as the
                // subscription listing and the included subscription, are forwarded.
                if (path.StartsWith("subscriptions/") && !path.StartsWith("subscriptions/" + subscription.SubscriptionId))
                    context.Response.StatusCode = 403;
                else
                {
                    var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), management + path);
                    // Only the method, the path and the Authorization header are carried over to
                    // the upstream call.
                    request.Headers.TryAddWithoutValidation("Authorization", context.Request.Headers["Authorization"]);
                    var response = await http.SendAsync(request);
                    context.Response.StatusCode = (int)response.StatusCode;
                    // The status and body are copied back; the response headers are not.
                    await response.Content.CopyToAsync(context.Response.OutputStream);
                }
                // Closing sends the response to the caller; without it the backup's request would
                // get no reply.
                context.Response.Close();
            }
        });

        // The other subscriptions are refused, yet the included one must still be copied for the
        // assertion below to pass.
        ProvisionSchema.RunBackup(config);
        relay.Stop();

        var copied = client.GetContainerReference(backup).ListBlobs(useFlatBlobListing: true).Cast<CloudBlockBlob>();
        Assert.Equal([$"{subscription.SubscriptionId}/{DateTime.Now:yyyy-MM-dd}/devstoreaccount1/{source.Name}/top.txt"], copied.Select(b => b.Name));
    }

    /// <summary>Runs the sample VM backup, into a container and table of its own, on these IIS sites under the windir root.</summary>
    private static (Configuration Config, string Name) RunVmBackup(string root, params (string Name, string PhysicalPath)[] sites)
    {
        // Writes a minimal applicationHost.config under root/system32/inetsrv/config: one site
        // element per (Name, PhysicalPath), each with a single virtual directory.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "system32", "inetsrv", "config")).FullName, "applicationHost.config"),
            "<configuration><system.applicationHost><sites>" +
            string.Concat(sites.Select(s => $"<site name='{s.Name}'><application><virtualDirectory physicalPath='{s.PhysicalPath}' /></application></site>")) +
            "</sites></system.applicationHost></configuration>");
        // A process-wide variable; it stays set after the call returns.
        Environment.SetEnvironmentVariable("windir", root);
        var config = Samples.Load("config.backup.json", null, out _);
        var name = "vm" + Guid.NewGuid().ToString("N")[..12];
        // Selects the VM backup implementation in place of the sample's Azure copy.
        config.BackupSettings.SyncBackupAssemblyType = "Zenlatro.Backup, Zenlatro.Backup.VirtualMachine";
        // One name serves as both the blob container and the hosting table, so the tests read both
        // with it.
        config.BackupSettings.BackupContainerName = config.BackupSettings.VmHostingTable = name;
        ProvisionSchema.RunBackup(config);
        return (config, name);
    }

    /// <summary>The one blob the VM backup wrote to its container: its name and the entries of its zip.</summary>
    private static async Task<(string Name, string[] Entries)> SingleZip(Configuration config, string name)
    {
        // Uses the same storage connection as the backup, so it opens the container the run wrote
        // to.
        var container = CloudStorageAccount.Parse(config.BackupSettings.AzureStorageConnectionString).CreateCloudBlobClient().GetContainerReference(name);
        // Single fails unless exactly one blob was written, and IsType fails unless that blob is a
        // block blob.
        var zip = Assert.IsType<CloudBlockBlob>(Assert.Single(container.ListBlobs(useFlatBlobListing: true)));
        using var stream = new MemoryStream();
        await zip.DownloadToStreamAsync(stream);
        using var archive = new ZipArchive(stream);
        // Entry names keep their folder path, such as intranet/interchange.settings.config.
        return (zip.Name, archive.Entries.Select(e => e.FullName).ToArray());
    }

    [Fact]
    public async Task VmBackupZipsInterchangeSitesAndRecordsTheHost()
    {
        var root = Directory.CreateTempSubdirectory("iis").FullName;
        var site = Directory.CreateDirectory(Path.Combine(root, "intranet")).FullName;
        var other = Directory.CreateDirectory(Path.Combine(root, "other")).FullName;
        // A logs folder with a file in it; the expected entries show it is left out of the zip.
        Directory.CreateDirectory(Path.Combine(site, "logs"));
        File.WriteAllText(Path.Combine(site, "interchange.settings.config"), "<settings />");
        File.WriteAllText(Path.Combine(site, "logs", "today.log"), "log");

        var (config, name) = RunVmBackup(root, ("Intranet", site), ("Other", other));

        var zip = await SingleZip(config, name);
        // Name layout: machine name / site name / folder name / digits.zip.
        Assert.Matches($"^{Environment.MachineName}/Intranet/intranet/[0-9]+\\.zip$", zip.Name);
        Assert.Equal(["intranet/interchange.settings.config"], zip.Entries);
        var rows = new TableClient(config.BackupSettings.AzureStorageConnectionString, name).Query<TableEntity>().ToList();
        // One row per site, the site name plus "_00000", including the site with nothing to zip;
        // each row records two sites.
        Assert.Equal(["Intranet_00000", "Other_00000"], rows.Select(r => r.RowKey).OrderBy(k => k));
        Assert.All(rows, r => Assert.Equal(2, r.GetInt32("Websitecount")));
    }

    [Fact]
    public async Task VmBackupGoesOnPastAMissingSiteFolderAndKeepsFoldersNamedLikeLogs()
    {
        var root = Directory.CreateTempSubdirectory("iis").FullName;
        // Neither "blogs" nor "catalogs" is a logs folder, although each name ends in "logs"; both
        // must stay in the zip.
        var site = Directory.CreateDirectory(Path.Combine(root, "blogs")).FullName;
        Directory.CreateDirectory(Path.Combine(site, "catalogs"));
        File.WriteAllText(Path.Combine(site, "interchange.settings.config"), "<settings />");
        File.WriteAllText(Path.Combine(site, "catalogs", "items.json"), "[]");

        // The first site's folder does not exist, and the run must still go on to zip the second
        // site.
        var (config, name) = RunVmBackup(root, ("Gone", Path.Combine(root, "gone")), ("Blogs", site));

        // Sorted, because the order of entries in the zip is not part of the check.
        Assert.Equal(["blogs/catalogs/items.json", "blogs/interchange.settings.config"], (await SingleZip(config, name)).Entries.OrderBy(n => n));
    }
}
