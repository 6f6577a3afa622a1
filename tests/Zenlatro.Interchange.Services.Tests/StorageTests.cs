/*
 * Exercises the blob, table and local file services: a blob move, a table insert spanning
 * partitions, and a local upload into a folder that does not yet exist. A random eight-character
 * run id, fixed for the class, goes into every path, key and value, so reruns and parallel runs
 * never see each other's data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Zenlatro.Common;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Examples.InterchangeServices;
using Zenlatro.Interchange.Services.Storage;

namespace Zenlatro.Interchange.Services.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// The N format gives 32 hex digits without hyphens, and the first 8 are kept.
        /// </summary>
        static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);

        static StorageTests()
        {
            CompositionRoot.Wire();
        }

        [Fact]
        public void BlobMoveKeepsBinaryContent()
        {
            var files = new AzureBlobService();
            var bytes = new byte[] { 0x89, 0x50, 0xFF, 0x00, 0xC3 };
            files.UploadStream(new MemoryStream(bytes), "storage/" + Run + "/a.png");

            files.Move("storage/" + Run + "/a.png", "storage/" + Run + "/b.png");

            // The arrays are compared byte for byte, so any text conversion on upload, move or
            // download would fail the test.
            Assert.Equal(bytes, files.DownloadByteArray("storage/" + Run + "/b.png"));
            // After the move the data is only at the target; the source blob is gone.
            Assert.False(files.Exists("storage/" + Run + "/a.png"));
        }

        [Fact]
        public async Task TableRowsOfTwoPartitionsAreInsertedTogether()
        {
            var tables = new AzureTableStorage();
            var name = AppSettings.GetPeopleDataEntity().Distribution;
            // The two rows have different PartitionKeys, so the call has to handle rows of more
            // than one partition in one list.
            await tables.InsertOrMergeDataAsync(name, new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "PartitionKey", Run + "a" }, { "RowKey", "1" }, { "City", "Lima" + Run } },
                new Dictionary<string, object> { { "PartitionKey", Run + "b" }, { "RowKey", "1" }, { "City", "Lima" + Run } }
            });

            var criteria = new GenericPropertyQueryCriteria { SourceName = name, Filter = new StringPropertyExpression("City").EqualTo("Lima" + Run) };
            // Both rows share the run-specific City, so a count of 2 shows that the row in each
            // partition was written.
            Assert.Equal(2, (await tables.SearchAsync(criteria)).RelevantResults.Count);
        }

        [Fact]
        public void LocalUploadCopiesTheSourceIntoANewFolder()
        {
            var root = Path.Combine(Path.GetTempPath(), "storage" + Run);
            System.IO.Directory.CreateDirectory(root);
            var source = Path.Combine(root, "a.txt");
            File.WriteAllText(source, "content");

            // The sub folder does not exist yet, so Upload has to create it.
            new NtFileService().Upload(source, Path.Combine(root, "sub", "b.txt"));

            Assert.Equal("content", File.ReadAllText(Path.Combine(root, "sub", "b.txt")));
            // The source keeps its content, so Upload copies the file rather than moving it.
            Assert.Equal("content", File.ReadAllText(source));
        }
    }
}
