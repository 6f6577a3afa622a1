using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Services;
using Xunit;

namespace Zenlatro.SiteDeployer.Tests
{
    /// <summary>
    /// The list service on a new site of the SharePoint stand-in: list data tokens, widget lists,
    /// content types, multilingual items and JSON column edits.
    /// </summary>
    public class ListServiceTests : DeployerSite
    {
        public ListServiceTests()
        {
            // This is static, so it must be set again for each test's new site; otherwise the
            // service would act on the previous test's site.
            SPWrapperBase.CurrentSiteUrl = _url;
        }

        /// <summary>
        /// Makes a custom list (template 100) with the given plain-text Note columns and commits it
        /// all in one query. The returned list stays bound to ctx, so the caller can keep adding
        /// items with that same context.
        /// </summary>
        private List NewList(ClientContext ctx, string title, params string[] noteFields)
        {
            var list = ctx.Web.Lists.Add(new ListCreationInformation { Title = title, TemplateType = 100 });
            foreach (var field in noteFields)
                list.Fields.AddFieldAsXml("<Field Type=\"Note\" Name=\"" + field + "\" DisplayName=\"" + field + "\" />", true, AddFieldOptions.AddFieldInternalNameHint);
            ctx.ExecuteQuery();
            return list;
        }

        [Fact]
        public void ListDataWithTheWebUrlAndListIdTokensIsAdded()
        {
            Write("ListDefinitions/1033/ListData.xml",
                "<lists><list name=\"Announcements\"><Data><Rows><Row Update=\"false\">" +
                "<Field Name=\"Title\">Welcome</Field>" +
                "<Field Name=\"Body\" Title=\"Open\">{0}/Lists/Announcements?List={ListId}</Field>" +
                "</Row></Rows></Data></list></lists>");
            // Deploy with no extra steps runs only the list provisioning and list item steps,
            // which read the ListData.xml written above.
            Deploy();

            var ctx = new ClientContext(_url);
            var list = ctx.Web.Lists.GetByTitle("Announcements");
            ctx.Load(list);
            ctx.ExecuteQuery();
            Assert.Equal(_url + "/Lists/Announcements?List=" + list.Id.ToString().ToLower() + ", Open", Items("Announcements").Single()["Body"]);
        }

        [Fact]
        public void AWidgetWithTwoContentTypesGetsAListWithBoth()
        {
            var ctx = new ClientContext(_url);
            // The content types must exist on the web beforehand, because the widget definition
            // refers to them only by name.
            ctx.Web.ContentTypes.Add(new ContentTypeCreationInformation { Name = "Alpha" });
            ctx.Web.ContentTypes.Add(new ContentTypeCreationInformation { Name = "Beta" });
            ctx.ExecuteQuery();

            // WidgetContentTypes and WidgetProperties are JSON text nested inside JSON strings.
            // The listname "Things" becomes the title of the list checked below.
            var widgets = new ExportResponse
            {
                Widgets = new WidgetExportResponse
                {
                    WidgetDefinition = "{\"WidgetContentTypes\":\"[\\\"Alpha\\\",\\\"Beta\\\"]\"}",
                    WidgetInstances = "[{\"WidgetProperties\":\"{\\\"listname\\\":\\\"Things\\\"}\"}]"
                }
            };
            new ListService().CreateOrUpdateListWithContentTypeForWidget(widgets, "site");

            ctx = new ClientContext(_url);
            var types = ctx.Web.Lists.GetByTitle("Things").ContentTypes;
            ctx.Load(types);
            ctx.ExecuteQuery();
            Assert.Contains(types, t => t.Name == "Alpha");
            Assert.Contains(types, t => t.Name == "Beta");
        }

        [Fact]
        public void SetUpContentTypeReportsAnEarlierFailure()
        {
            // The first type reuses ID 0x01, SharePoint's built-in Item content type, and the
            // second is valid. The false result shows that the earlier failure is still reported
            // after a later success.
            var contentTypes = "<ContentTypes><ContentType ID=\"0x01\" Name=\"Clash\" /><ContentType Name=\"Fine\" /></ContentTypes>";
            Assert.False(new ListService().SetUpContentType(contentTypes));
        }

        [Fact]
        public void AnAddedWidgetPropertiesItemTakesItsOwnIdAsAkId()
        {
            NewList(new ClientContext(_url), "WidgetProperties_AK");
            var columns = new Dictionary<string, string> { { "Title", "One" } };
            new ListService { IsMultingualEnabled = true }.AddListContent("WidgetProperties_AK", new Dictionary<string, string>(columns), columns);

            var item = Items("WidgetProperties_AK").Single();
            Assert.Equal(item.Id, Convert.ToInt32(item["AkId"]));
        }

        [Fact]
        public void AddingAnItemToAMissingListFails()
        {
            Assert.ThrowsAny<Exception>(() => new ListService().AddItemToList("Missing", new Dictionary<string, string> { { "Title", "One" } }));
        }

        [Fact]
        public void JsonColumnEditsRemoveAnObjectAndSkipAMissingRootPath()
        {
            var ctx = new ClientContext(_url);
            var item = NewList(ctx, "Rail_AK", "Props").AddItem(new ListItemCreationInformation());
            item["Title"] = "one";
            item["IsModified"] = "false";
            item["Props"] = "{\"a\":1,\"b\":{\"c\":2}}";
            item.Update();
            ctx.ExecuteQuery();

            // The first edit names a root path that the stored JSON lacks, so it must change
            // nothing. The second drops the whole "b" object, which leaves {"a":1}.
            var edits = new List<JsonProperty>
            {
                new UpdateJsonProperty { JsonPath = "missing", NodeLevel = JsonNodeLevel.Root, ChildProperty = new RemoveJsonProperty { PropertyName = "c" } },
                new RemoveJsonProperty { JsonPath = "b", ValueType = JsonType.Object }
            };
            var update = new UpdateJsonItem { SelectorName = "Title", SelectorValue = "one", ColumnToUpdate = "Props", type = JsonType.Object, JsonProperties = edits };
            new ListService().UpdateJsonProperties("Rail_AK", new List<UpdateJsonItem> { update }, new List<string> { "Title", "IsModified", "Props" });

            // DeepEquals compares the JSON structure, so key order and whitespace in the stored
            // text do not matter.
            Assert.True(JToken.DeepEquals(JObject.Parse("{\"a\":1}"), JObject.Parse((string)Items("Rail_AK").Single()["Props"])));
        }
    }
}
