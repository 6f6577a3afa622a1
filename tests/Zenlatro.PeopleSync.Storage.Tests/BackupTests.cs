using System.IO.Compression;
using System.Reflection;
using Azure.Data.Tables;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Xunit;
using Zenlatro.Backup;
using Zenlatro.PeopleSync.Core;

namespace Zenlatro.PeopleSync.Storage.Tests;

/// <summary>
/// The container copy of the Azure backup (its sign-in and account listing go to fixed Azure
/// addresses and are not run here), between two containers of Azurite; the VM backup as the
/// console's /SyncBackup runs it, on IIS sites that the IIS stand-in reads from %windir%.
/// </summary>
public class BackupTests
{
    [Fact]
    public async Task ContainerIsCopiedUnderTheBackupPrefix()
    {
        var client = CloudStorageAccount.Parse("UseDevelopmentStorage=true").CreateCloudBlobClient();
        var source = client.GetContainerReference("src" + Guid.NewGuid().ToString("N")[..12]);
        await source.CreateIfNotExistsAsync();
        await source.GetBlockBlobReference("top.txt").UploadTextAsync("top");
        await source.GetBlockBlobReference("folder/inner.txt").UploadTextAsync("inner");
        var backup = "bak" + Guid.NewGuid().ToString("N")[..12];

        var transfer = typeof(AzureContainer).GetMethod("TransferAzureBlobToAzureBlob", BindingFlags.NonPublic | BindingFlags.Static);
        await (Task)transfer.Invoke(null, [client, client, source.Name, backup, "sub/2024-01-01/account/" + source.Name]);

        var copied = client.GetContainerReference(backup).ListBlobs(useFlatBlobListing: true).Cast<CloudBlockBlob>().ToList();
        Assert.Equal([$"sub/2024-01-01/account/{source.Name}/folder/inner.txt", $"sub/2024-01-01/account/{source.Name}/top.txt"], copied.Select(b => b.Name).OrderBy(n => n));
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
}
