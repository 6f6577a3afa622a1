/*
 * Integration tests of AzureTableQueryService and of the page objects cache kept by
 * IConnectorService. The table test writes a row straight through the Cosmos Table SDK and
 * searches it through the service; the cache tests write a seed XML file at the temp upload path,
 * call the connector service with the same unique id, and parse the file it leaves behind. Each
 * name carries the per-class Run suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Threading.Tasks;
using Microsoft.Azure.Cosmos.Table;
using Xunit;
using Zenlatro.Common;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Utilities;
using Zenlatro.Examples.InterchangeServices;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;

namespace Zenlatro.Interchange.Services.Tests
{
    /// <summary>The Azure table query service and the connector service's page objects cache.</summary>
    public class TableQueryAndPageCacheTests
    {
        /// <summary>
        /// Eight hex digits of a new GUID, set once per class load and added to table names and
        /// cache ids.
        /// </summary>
        static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);

        static TableQueryAndPageCacheTests()
        {
            // Runs once before any test here, since the cache tests fetch IConnectorService from
            // ObjectFactory.
            CompositionRoot.Wire();
        }

        [Fact]
        public async Task AzureTableQueryKeepsNumberValues()
        {
            var name = "tablequery" + Run;
            var table = CloudStorageAccountExtensions.CreateCloudTableClient(CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection)).GetTableReference(name);
            // The table is created before the insert; the query service only reads it.
            table.CreateIfNotExists();
            var row = new DynamicTableEntity("p", "1");
            row.Properties["Dept"] = new EntityProperty("Legal");
            // Seats is stored as an Int32 property; the search must hand back a value that
            // Convert.ToInt32 turns into 12.
            row.Properties["Seats"] = new EntityProperty(12);
            table.Execute(TableOperation.Insert(row));

            var result = await new AzureTableQueryService().SearchAsync(new GenericPropertyQueryCriteria { SourceName = name, Filter = new StringPropertyExpression("Dept").EqualTo("Legal") });

            Assert.Equal(12, Convert.ToInt32(result.RelevantResults.Single()["Seats"]));
        }

        [Fact]
        public void PageUpdateKeepsWidgetInstancesWithoutAnId()
        {
            var uniqueId = "pagecache" + Run;
            // The test and the service meet on the file name pageobjectscache-{uniqueId}.xml, so
            // the service works on this seeded cache.
            var path = CommonUtility.CombinePathWithTempUploadPath($"pageobjectscache-{uniqueId}.xml", true);
            // Two WidgetInstance elements under one page version, neither with an id attribute,
            // only page, version and widget name.
            AppManager.FileService.WriteAllText("<PageObjects><PageObject PageId=\"p1\"><PageVersion PageId=\"p1\" PageVersionId=\"v1\"><PageWidgets>" +
                "<WidgetInstance PageId=\"p1\" PageVersionId=\"v1\" WidgetName=\"News\" /><WidgetInstance PageId=\"p1\" PageVersionId=\"v1\" WidgetName=\"Events\" />" +
                "</PageWidgets></PageVersion></PageObject></PageObjects>", path);

            Assert.True(ObjectFactory.Get<IConnectorService>().UpdatePagePropertiesInCache("p1", new Dictionary<string, string> { { "PageTitle", "Home" } }, uniqueId));

            var saved = new XmlDocument();
            saved.LoadXml(AppManager.FileService.ReadAllText(path));
            // Both instances survive the property update: the count is still 2.
            Assert.Equal(2, saved.SelectNodes("//WidgetInstance").Count);
        }

        [Fact]
        public void VersionOfAPageNotYetCachedIsAdded()
        {
            var uniqueId = "pageversion" + Run;
            var path = CommonUtility.CombinePathWithTempUploadPath($"pageobjectscache-{uniqueId}.xml", true);
            // The cache holds only page p1, with no versions.
            AppManager.FileService.WriteAllText("<PageObjects><PageObject PageId=\"p1\" /></PageObjects>", path);

            // A version for p2, a page absent from the cache, is added, and the method returns
            // true.
            Assert.True(ObjectFactory.Get<IConnectorService>().AddOrReplacePageVersionInCache(new Zenlatro.Interchange.Core.Entities.Connector.PageVersion { PageId = "p2", PageVersionId = "v1" }, uniqueId));

            var saved = new XmlDocument();
            saved.LoadXml(AppManager.FileService.ReadAllText(path));
            // The XPath requires the new PageVersion to sit under a PageObject for p2, not under
            // p1.
            Assert.NotNull(saved.SelectSingleNode("//PageObject[@PageId='p2']/PageVersion[@PageVersionId='v1']"));
        }
    }
}
