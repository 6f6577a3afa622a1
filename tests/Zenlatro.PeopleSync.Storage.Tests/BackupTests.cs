using System.IO.Compression;
using Azure.Data.Tables;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Xunit;
using Zenlatro.PeopleSync.Core;

namespace Zenlatro.PeopleSync.Storage.Tests;

/// <summary>
/// The backups as the console's /SyncBackup runs them: the Azure backup with its sample configuration, which signs in and
/// lists the storage accounts at the sign-in stand-in (stubs/EntraGraph on 5443, its sample data) and copies the listed
/// Azurite account; the VM backup on IIS sites that the IIS stand-in reads from %windir%.
/// </summary>
public class BackupTests
{
    [Fact]
    public async Task AccountContainerIsCopiedUnderTheBackupPrefix()
    {
        var client = CloudStorageAccount.Parse("UseDevelopmentStorage=true").CreateCloudBlobClient();
        var source = client.GetContainerReference("src" + Guid.NewGuid().ToString("N")[..12]);
        await source.CreateIfNotExistsAsync();
        await source.GetBlockBlobReference("top.txt").UploadTextAsync("top");
        await source.GetBlockBlobReference("folder/inner.txt").UploadTextAsync("inner");
        var config = Samples.Load("config.backup.json", null, out _);
        var backup = config.BackupSettings.BackupContainerName = "bak" + Guid.NewGuid().ToString("N")[..12];
        // The stand-in's account whose key is Azurite's, this test's container of it alone.
        var subscription = config.BackupSettings.IncludeSubscription.Single();
        subscription.StorageAccountAndContainer = "devstoreaccount1~" + source.Name;

        ProvisionSchema.RunBackup(config);

        var copied = client.GetContainerReference(backup).ListBlobs(useFlatBlobListing: true).Cast<CloudBlockBlob>().ToList();
        var prefix = $"{subscription.SubscriptionId}/{DateTime.Now:yyyy-MM-dd}/devstoreaccount1/{source.Name}";
        Assert.Equal([$"{prefix}/folder/inner.txt", $"{prefix}/top.txt"], copied.Select(b => b.Name).OrderBy(n => n));
        Assert.Equal("inner", await copied.First(b => b.Name.EndsWith("inner.txt")).DownloadTextAsync());
    }

    [Fact]
    public async Task VmBackupZipsInterchangeSitesAndRecordsTheHost()
    {
        var root = Directory.CreateTempSubdirectory("iis").FullName;
        var site = Directory.CreateDirectory(Path.Combine(root, "intranet")).FullName;
        var other = Directory.CreateDirectory(Path.Combine(root, "other")).FullName;
        Directory.CreateDirectory(Path.Combine(site, "logs"));
        File.WriteAllText(Path.Combine(site, "interchange.settings.config"), "<settings />");
        File.WriteAllText(Path.Combine(site, "logs", "today.log"), "log");
        Directory.CreateDirectory(Path.Combine(root, "system32", "inetsrv", "config"));
        File.WriteAllText(Path.Combine(root, "system32", "inetsrv", "config", "applicationHost.config"),
            $"<configuration><system.applicationHost><sites><site name='Intranet'><application><virtualDirectory physicalPath='{site}' /></application></site>" +
            $"<site name='Other'><application><virtualDirectory physicalPath='{other}' /></application></site></sites></system.applicationHost></configuration>");
        Environment.SetEnvironmentVariable("windir", root);
        var config = Samples.Load("config.backup.json", null, out _);
        var name = "vm" + Guid.NewGuid().ToString("N")[..12];
        config.BackupSettings.SyncBackupAssemblyType = "Zenlatro.Backup, Zenlatro.Backup.VirtualMachine";
        config.BackupSettings.BackupContainerName = config.BackupSettings.VmHostingTable = name;

        ProvisionSchema.RunBackup(config);

        var container = CloudStorageAccount.Parse(config.BackupSettings.AzureStorageConnectionString).CreateCloudBlobClient().GetContainerReference(name);
        var zip = Assert.IsType<CloudBlockBlob>(Assert.Single(container.ListBlobs(useFlatBlobListing: true)));
        Assert.Matches($"^{Environment.MachineName}/Intranet/intranet/[0-9]+\\.zip$", zip.Name);
        using var stream = new MemoryStream();
        await zip.DownloadToStreamAsync(stream);
        using var archive = new ZipArchive(stream);
        Assert.Equal(["intranet/interchange.settings.config"], archive.Entries.Select(e => e.FullName));
        var rows = new TableClient(config.BackupSettings.AzureStorageConnectionString, name).Query<TableEntity>().ToList();
        Assert.Equal(["Intranet_00000", "Other_00000"], rows.Select(r => r.RowKey).OrderBy(k => k));
        Assert.All(rows, r => Assert.Equal(2, r.GetInt32("Websitecount")));
    }

    [Fact]
    public async Task VmBackupGoesOnPastAMissingSiteFolderAndKeepsFoldersNamedLikeLogs()
    {
        var root = Directory.CreateTempSubdirectory("iis").FullName;
        var site = Directory.CreateDirectory(Path.Combine(root, "blogs")).FullName;
        Directory.CreateDirectory(Path.Combine(site, "catalogs"));
        File.WriteAllText(Path.Combine(site, "interchange.settings.config"), "<settings />");
        File.WriteAllText(Path.Combine(site, "catalogs", "items.json"), "[]");
        Directory.CreateDirectory(Path.Combine(root, "system32", "inetsrv", "config"));
        File.WriteAllText(Path.Combine(root, "system32", "inetsrv", "config", "applicationHost.config"),
            $"<configuration><system.applicationHost><sites><site name='Gone'><application><virtualDirectory physicalPath='{Path.Combine(root, "gone")}' /></application></site>" +
            $"<site name='Blogs'><application><virtualDirectory physicalPath='{site}' /></application></site></sites></system.applicationHost></configuration>");
        Environment.SetEnvironmentVariable("windir", root);
        var config = Samples.Load("config.backup.json", null, out _);
        var name = "vm" + Guid.NewGuid().ToString("N")[..12];
        config.BackupSettings.SyncBackupAssemblyType = "Zenlatro.Backup, Zenlatro.Backup.VirtualMachine";
        config.BackupSettings.BackupContainerName = config.BackupSettings.VmHostingTable = name;

        ProvisionSchema.RunBackup(config);

        var container = CloudStorageAccount.Parse(config.BackupSettings.AzureStorageConnectionString).CreateCloudBlobClient().GetContainerReference(name);
        var zip = Assert.IsType<CloudBlockBlob>(Assert.Single(container.ListBlobs(useFlatBlobListing: true)));
        using var stream = new MemoryStream();
        await zip.DownloadToStreamAsync(stream);
        using var archive = new ZipArchive(stream);
        Assert.Equal(["blogs/catalogs/items.json", "blogs/interchange.settings.config"], archive.Entries.Select(e => e.FullName).OrderBy(n => n));
    }
}
