using System.Reflection;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Xunit;
using Zenlatro.Backup;

namespace Zenlatro.PeopleSync.Storage.Tests;

/// <summary>
/// The container copy of the Azure backup (its sign-in and account listing go to fixed Azure
/// addresses and are not run here), between two containers of Azurite.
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
}
