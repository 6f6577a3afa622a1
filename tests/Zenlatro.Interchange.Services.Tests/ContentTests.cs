/*
 * Integration tests that run the interchange services against SharePoint sites reached through the
 * client object model. Each test first calls NewSite or Launch. These create a fresh site with the
 * named lists and then replay the app launch, leaving HttpContext.Current, its cookie, its route
 * data and the session all tied to that site. Services are resolved through Service, which points
 * them at the site and hands them the fixed Token. Results are read back with a separate
 * ClientContext, so the assertions check what was stored rather than what the service returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Routing;
using Microsoft.SharePoint.Client;
using Unity;
using Xunit;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Interfaces;
using Zenlatro.Examples.InterchangeServices;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities.Action;
using Zenlatro.Interchange.Core.Entities.Instructions;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Services.Storage;
using Action = Zenlatro.Interchange.Core.Entities.Action.Action;
using File = Microsoft.SharePoint.Client.File;

// The services share the process-wide request, session and settings slots (HttpContext.Current, AppManager), and Mono's
// test host has hung loading assemblies from parallel test classes: the classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenlatro.Interchange.Services.Tests
{
    public class ContentTests
    {
        /// <summary>
        /// Every service built by Service gets this value as its SpAccessToken. Its user name is
        /// the same one LaunchToken names.
        /// </summary>
        const string Token = "Credential {\"UserName\":\"editor\",\"Password\":\"p\",\"Domain\":\"D\"}";

        // The context token SharePoint posts at launch: a JWT naming the user.
        static readonly string LaunchToken = "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"nameid\":\"editor\"}")).TrimEnd('=') + ".sig";

        /// <summary>
        /// Wires the container once, before the class is first used, so ObjectFactory.Get can
        /// resolve services in every test.
        /// </summary>
        static ContentTests()
        {
            CompositionRoot.Wire();
        }

        /// <summary>A fresh site with the named lists, and the app opened from it.</summary>
        internal static string NewSite(params string[] lists) => Launch("http://127.0.0.1/sites/content" + Guid.NewGuid().ToString("N").Substring(0, 8), lists);

        /// <summary>The site at the URL with the named lists, and the app opened from it.</summary>
        internal static string Launch(string siteUrl, params string[] lists)
        {
            // Filled in while the context is open and used after it closes, both to build the
            // launch URL and as the session key.
            string siteId;
            // The lists are queued and the two Id loads are requested in one batch. Nothing
            // reaches the server until ExecuteQuery runs.
            using (var ctx = new ClientContext(siteUrl))
            {
                foreach (var list in lists)
                    ctx.Web.Lists.Add(new ListCreationInformation { Title = list });
                // Only the Id properties are loaded, which is all the piped id needs.
                ctx.Load(ctx.Site, s => s.Id);
                ctx.Load(ctx.Web, w => w.Id);
                ctx.ExecuteQuery();
                // Combines the site and web ids into the piped form that the launch URL, the
                // session mode key and SaveDss all use.
                siteId = CoreUtility.GetPipedFormatSiteIdWebId(ctx.Site.Id.ToString(), ctx.Web.Id.ToString());
            }
            // SharePoint launches the app with its token, host and site; the session cookie is made from them.
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx?SPAppToken=" + LaunchToken + "&SPHostUrl=" + siteUrl + "&sitecollectionid=" + siteId);
            // What routing gives each request: its route data (Mono's setter is internal).
            typeof(HttpRequest).GetProperty("RequestContext").GetSetMethod(true).Invoke(HttpContext.Current.Request,
                new object[] { new RequestContext(new HttpContextWrapper(HttpContext.Current), new RouteData()) });
            // Must run after the request and route data exist and before the cookie copy below.
            // That copy takes the newest response cookie, which this call is expected to have set.
            ObjectFactory.GetContext(false);
            // Mono's request does not see cookies the response set; the browser sends it back.
            var cookies = HttpContext.Current.Response.Cookies;
            // Assumes at least one cookie was set. It takes the last one, at index Count - 1, as
            // the session cookie.
            HttpContext.Current.Request.Cookies.Set(cookies[cookies.Count - 1]);
            // The session already knows the site's mode, as after the launch (a content site).
            AppManager.SessionState.Put(InterChangeKeys.GetSiteCollectionMode(siteId), "True:False:False");
            // Returning the URL lets callers pass it straight to Service and ClientContext.
            return siteUrl;
        }

        internal static T Service<T>(string siteUrl)
        {
            // Resolved from the wired container. The casts below throw InvalidCastException for
            // any type that does not implement IBaseService.
            var service = ObjectFactory.Get<T>();
            ((IBaseService)service).SpCurrentSiteUrl = siteUrl;
            ((IBaseService)service).SpAccessToken = Token;
            return service;
        }

        /// <summary>Saves the site's settings file, its site element holding the given XML.</summary>
        internal static void SaveDss(string siteId, string siteXml)
        {
            // The web id is taken from the piped site id, so the site element matches the web half
            // of siteId.
            var dss = new System.Xml.XmlDocument();
            // siteXml is spliced in as raw text, so it must be well-formed element content or
            // LoadXml throws.
            dss.LoadXml("<configuration><sites><site id='" + CoreUtility.GetWebIdFromPipedFormat(siteId) + "'>" + siteXml + "</site></sites></configuration>");
            AppManager.DssConfig.Save(dss, siteId);
        }

        /// <summary>A fresh site whose Tasks list holds item 1, "Plan".</summary>
        static string NewSiteWithATask()
        {
            // Launch has already run for this site, so the item is added afterwards through a
            // separate ClientContext.
            var siteUrl = NewSite("Tasks");
            using (var ctx = new ClientContext(siteUrl))
            {
                // This is the first item of a new list, so it gets ID 1, which the tests read
                // back.
                var item = ctx.Web.Lists.GetByTitle("Tasks").AddItem(new ListItemCreationInformation());
                item["Title"] = "Plan";
                item.Update();
                ctx.ExecuteQuery();
            }
            return siteUrl;
        }

        static ListItem ReadItem(string siteUrl, string list, int id)
        {
            // The item is returned after its context is disposed. Callers only read the field
            // values loaded here.
            using (var ctx = new ClientContext(siteUrl))
            {
                var item = ctx.Web.Lists.GetByTitle(list).GetItemById(id);
                ctx.Load(item);
                ctx.ExecuteQuery();
                return item;
            }
        }

        [Fact]
        public void FileIsUploadedCheckedOutAndCheckedIn()
        {
            var siteUrl = NewSite();
            Guid libraryId;
            using (var ctx = new ClientContext(siteUrl))
            {
                // Created as a document library so Upload can store a file in it. Its Id is kept
                // because the check-out calls take the list by id, not by title.
                var library = ctx.Web.Lists.Add(new ListCreationInformation { Title = "Docs", TemplateType = (int)ListTemplateType.DocumentLibrary });
                ctx.Load(library, l => l.Id);
                ctx.ExecuteQuery();
                libraryId = library.Id;
            }
            var content = Service<IContentTypeService>(siteUrl);
            // Upload returns the file's server-relative URL, which ReadFile later uses to reread
            // the file.
            var url = content.Upload("Docs", "plan.txt", new List<ItemField> { new ItemField("Title", "Title", "Plan") }, new MemoryStream(Encoding.UTF8.GetBytes("v1")));
            // A file that exists is not overwritten unless asked.
            Assert.Throws<AuthorFileExists>(() => content.Upload("Docs", "plan.txt", null, new MemoryStream(new byte[1])));

            var lists = Service<IListService>(siteUrl);
            // Item 1 is the uploaded file, the first item in the library.
            lists.CheckoutFilesByIdUsingListId(libraryId.ToString(), new[] { "1" });
            // Each check rereads the file, so it sees the stored check-out state rather than an
            // object already in hand.
            Assert.NotEqual(CheckOutType.None, ReadFile(siteUrl, url).CheckOutType);
            lists.CheckinFilesByIdUsingListId(libraryId.ToString(), new[] { "1" });
            var file = ReadFile(siteUrl, url);
            Assert.Equal(CheckOutType.None, file.CheckOutType);
            // The Title given at upload survives both the check-out and the check-in.
            Assert.Equal("Plan", file.ListItemAllFields["Title"]);
        }

        static File ReadFile(string siteUrl, string url)
        {
            using (var ctx = new ClientContext(siteUrl))
            {
                // The file and its list-item fields are loaded in one query, so both CheckOutType
                // and Title are readable once the context closes.
                var file = ctx.Web.GetFileByServerRelativeUrl(url);
                ctx.Load(file);
                ctx.Load(file.ListItemAllFields);
                ctx.ExecuteQuery();
                return file;
            }
        }

        [Fact]
        public void TemplatesAreReadFromTheLibraryAskedFor()
        {
            var siteUrl = NewSite();
            using (var ctx = new ClientContext(siteUrl))
            {
                foreach (var name in new[] { "Layouts", "Pages" })
                {
                    // Each library gets a views, content and templates folder chain with a file
                    // named after the library at the bottom, so the two results can be told apart.
                    var folder = ctx.Web.Lists.Add(new ListCreationInformation { Title = name, TemplateType = (int)ListTemplateType.DocumentLibrary }).RootFolder;
                    // The root and every nested folder get the same number that
                    // ListTemplateType.DocumentLibrary casts to.
                    folder.Properties["vti_listservertemplate"] = 101;
                    foreach (var part in new[] { "views", "content", "templates" })
                    {
                        // folder is reassigned on each pass, so the three folders nest inside one
                        // another and the file lands in the innermost one.
                        folder = folder.Folders.Add(part);
                        folder.Properties["vti_listservertemplate"] = 101;
                    }
                    folder.Files.Add(new FileCreationInformation { Url = name + ".html", Content = new byte[1] });
                }
                ctx.ExecuteQuery();
            }
            var content = Service<IContentTypeService>(siteUrl);

            // Single fails if a lookup returns no template or also picks up the other library's
            // file.
            Assert.EndsWith("/Layouts.html", content.GetTemplates("Layouts", "views", null).Single().Path);
            Assert.EndsWith("/Pages.html", content.GetTemplates("Pages", "views", null).Single().Path);
        }

        [Fact]
        public void SaveActionAddsThenUpdatesTheItem()
        {
            var siteUrl = NewSite("News");
            var actions = Service<IActionService>(siteUrl);
            // The system ListName field tells Save which list to write to.
            var listName = new ItemField(CoreUtility.SystemField("ListName"), "News");

            // With no ID field, Save adds a new item, which becomes item 1.
            actions.Execute(new List<Action> { new Action { Name = "Save", Fields = new List<ItemField> { listName, new ItemField("Title", "Title", "Draft") } } });
            Assert.Equal("Draft", ReadItem(siteUrl, "News", 1)["Title"]);
            // The same fields plus ID 1 turn the second Save into an update. The update is
            // reported with the success message checked next.
            var messages = actions.Execute(new List<Action> { new Action { Name = "Save", Fields = new List<ItemField> { listName, new ItemField("ID", "1"), new ItemField("Title", "Title", "Final") } } });
            Assert.Equal("Your content has been updated.", messages.Single().Messages[ActionResultType.Success]);
            Assert.Equal("Final", ReadItem(siteUrl, "News", 1)["Title"]);
        }

        [Fact]
        public async Task BatchUpdateFailsWhenAnItemIsNotSaved()
        {
            var siteUrl = NewSite("Tasks");
            // The SiteId field is present but empty, unlike the next test, which sends no SiteId
            // at all.
            var fields = new List<ItemField> { new ItemField("SiteId", ""), new ItemField("Title", "Title", "Done") };
            // The new list holds no item 1: the batch reports the failure instead of success.
            await Assert.ThrowsAsync<ServerException>(() => Service<IContentTypeService>(siteUrl).Update("Tasks", new Dictionary<string, List<ItemField>> { { "1", fields } }));
        }

        [Fact]
        public async Task BatchUpdateWithoutASiteIdSavesOnTheCurrentSite()
        {
            var siteUrl = NewSiteWithATask();
            var content = Service<IContentTypeService>(siteUrl);
            // An empty batch is accepted and returns true without touching the list.
            Assert.True(await content.Update("Tasks", new Dictionary<string, List<ItemField>>()));
            // No SiteId is sent, yet the update still lands on the site the service points at.
            await content.Update("Tasks", new Dictionary<string, List<ItemField>> { { "1", new List<ItemField> { new ItemField("Title", "Title", "Ship") } } });
            Assert.Equal("Ship", ReadItem(siteUrl, "Tasks", 1)["Title"]);
        }

        [Fact]
        public async Task ItemUpdateOfTextFieldsIsSavedByTheEditor()
        {
            var siteUrl = NewSiteWithATask();
            // The stored Editor is expected to be the user named in Token and LaunchToken.
            await Service<IContentTypeService>(siteUrl).Update("Tasks", "1", new List<ItemField> { new ItemField("Title", "Title", "Ship") });
            Assert.Equal("editor", ((FieldUserValue)ReadItem(siteUrl, "Tasks", 1)["Editor"]).LookupValue);
        }

        [Fact]
        public async Task FileTypeUpdateReplacesTheContentOfTheItemsFile()
        {
            var siteUrl = NewSite();
            using (var ctx = new ClientContext(siteUrl))
            {
                ctx.Web.Lists.Add(new ListCreationInformation { Title = "Docs", TemplateType = (int)ListTemplateType.DocumentLibrary });
                ctx.ExecuteQuery();
            }
            var content = Service<IContentTypeService>(siteUrl);
            // The first upload into the library is item 1, the item the update below addresses.
            var url = content.Upload("Docs", "plan.txt", null, new MemoryStream(Encoding.UTF8.GetBytes("v1")));
            // With isFileType set, the File field's stream replaces the file's bytes instead of
            // being stored as a field value.
            await content.Update("Docs", "1", new List<ItemField> { new ItemField { Name = "File", IsFile = true, Value = new MemoryStream(Encoding.UTF8.GetBytes("v2")) } }, isFileType: true);
            // The content is read directly from the stored file, so the check covers the bytes and
            // not just the metadata.
            using (var ctx = new ClientContext(siteUrl))
            using (var reader = new StreamReader(File.OpenBinaryDirect(ctx, url).Stream))
                Assert.Equal("v2", reader.ReadToEnd());
        }

        [Fact]
        public void DeliverySiteCollectionModeIsValid()
        {
            NewSite();
            // The key here comes from GetPipedSiteIdWebIdForRoot, not from the id Launch used. Its
            // flags are false, true, false, against the true, false, false that Launch stored.
            AppManager.SessionState.Put(InterChangeKeys.GetSiteCollectionMode(CoreUtility.GetPipedSiteIdWebIdForRoot()), "False:True:False");
            Assert.True(CoreUtility.IsValidSiteCollectionMode());
        }

        [Fact]
        public void PublishNeedsATrueValueToBecomeAnAction()
        {
            NewSite();
            // publish carries the string true and submit the boolean false. Evaluate is expected
            // to return no action for either.
            var item = new Item { Fields = new List<ItemField> { new ItemField("publish", "true"), new ItemField("submit", false) } };
            Assert.Empty(ObjectFactory.Get<IDecisionService>().Evaluate(item));
        }

        [Fact]
        public void ListContentIsUpdatedCountedAndDeleted()
        {
            var siteUrl = NewSite("Tasks");
            var lists = Service<IListService>(siteUrl);
            // Plan is added first and becomes item 1, the item ReadItem checks after the update.
            // Every call matches items by Title.
            lists.AddListContent("Tasks", "Title", "Plan", new Dictionary<string, string> { { "Title", "Plan" } }, languageNeutralQuery: true);
            lists.AddListContent("Tasks", "Title", "Ship", new Dictionary<string, string> { { "Title", "Ship" } }, languageNeutralQuery: true);

            // The update adds Body while matching the existing item through its unchanged Title.
            lists.UpdateListContent("Tasks", "Title", "Plan", new Dictionary<string, string> { { "Title", "Plan" }, { "Body", "Soon" } }, languageNeutralQuery: true);
            Assert.Equal("Soon", ReadItem(siteUrl, "Tasks", 1)["Body"]);
            // Only the item whose Title matches Plan is removed. The two counts that follow show
            // Ship was left in place.
            lists.DeleteListContent("Tasks", "Title", "Plan");
            Assert.Equal(0, lists.GetCountFromList("Tasks", new Dictionary<string, string> { { "Title", "Plan" } }, languageNeutralQuery: true));
            Assert.Equal(1, lists.GetCountFromList("Tasks", new Dictionary<string, string> { { "Title", "Ship" } }, languageNeutralQuery: true));
        }

        [Fact]
        public void InstructionIsCreatedWithItsCategoryListAndReadBack()
        {
            // The only list created is the one named by AppSettings.ZenlatroIdsConfig.
            var siteUrl = NewSite(AppSettings.ZenlatroIdsConfig);
            var instructions = Service<IInstructionService>(siteUrl);
            var instruction = new Instruction { Name = "Onboarding", CategoryList = new List<InstructionCategory> {
                new InstructionCategory { Category = "Onboarding", FieldList = new List<BaseField> { new SingleText { Name = "Mentor", Type = ZenlatroFieldType.Text } } } } };

            instructions.CreateInstruction(instruction, false, "");
            // Read back by name, so the category and its Mentor field come from what was stored,
            // not from the object passed in.
            var read = instructions.GetItem("Onboarding");
            Assert.Equal("Onboarding", read.CategoryList.Single().Category);
            Assert.Contains(read.CategoryList[0].FieldList, f => f.Name == "Mentor");
            // Names are unique: a second instruction of the same name is refused.
            Assert.Throws<AlreadyExistsException>(() => instructions.CreateInstruction(instruction, false, ""));
        }

        [Fact]
        public void FormIsAddedWithAUniqueReferenceList()
        {
            // A list already holds the name the form asks for.
            var siteUrl = NewSite(InterChangeKeys.IdsFormlist, "Leave");
            var forms = Service<IFormService>(siteUrl);
            // FormDefinition is Base64 of a small template with one Days field, matching the Days
            // field in the category list.
            var form = new FormItem { Name = "Leave request", ReferenceList = "Leave", FormDefinition = Convert.ToBase64String(Encoding.UTF8.GetBytes("<form-template><fields><field name=\"Days\"/></fields></form-template>")), CategoryList = new List<FormCategory> {
                new FormCategory { FieldList = new List<BaseField> { new SingleText { Name = "Days", Type = ZenlatroFieldType.Text } } } } };

            forms.AddForm(form, false, "Days", null, null, null, "add");
            var read = forms.GetFormMetaData(1);
            Assert.Equal("Leave request", read.Name);
            // Leave was already taken, so the reference list gets the suffix 001 to stay unique.
            Assert.Equal("Leave001", read.ReferenceList);
            // A second form with the same name is refused with InvalidInput, even though it asks
            // for a different reference list.
            Assert.Throws<InvalidInput>(() => forms.AddForm(new FormItem { Name = "Leave request", ReferenceList = "Other" }, false, "", null, null, null, "add"));
        }

        [Fact]
        public async Task PushedItemListsEachTargetSiteOnce()
        {
            // Called only to set up the request and session. The distribution rows live in table
            // storage, not on the site.
            NewSite();
            // A fresh source keeps these partition keys apart from rows written by other tests.
            var source = Guid.NewGuid().ToString();
            // Three rows for item 1 of News: two point at target t1 with the same URL, and one
            // points at t2.
            await new AzureTableStorage().InsertOrMergeDataAsync(AppSettings.GetPeopleDataEntity().Distribution, new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "PartitionKey", source + "~News~1" }, { "RowKey", "1" }, { "TargetId", "t1" }, { "TargetUrl", "http://127.0.0.1/sites/a/team" } },
                new Dictionary<string, object> { { "PartitionKey", source + "~News~1" }, { "RowKey", "2" }, { "TargetId", "t1" }, { "TargetUrl", "http://127.0.0.1/sites/a/team" } },
                new Dictionary<string, object> { { "PartitionKey", source + "~News~1" }, { "RowKey", "3" }, { "TargetId", "t2" }, { "TargetUrl", "http://127.0.0.1/sites/b" } }
            });
            var distribution = ObjectFactory.Get<IContentDistributionService>();

            var sites = await distribution.ItemPushedToSubsite(source, "News", 1);
            // The two t1 rows collapse into one site, leaving two. Each SiteRelativeUrl is the
            // path of its TargetUrl.
            Assert.Equal(new[] { "/sites/a/team", "/sites/b" }, sites.Select(s => s.SiteRelativeUrl).OrderBy(u => u));
            // The title is the last path segment of the t1 URL.
            Assert.Equal("team", sites.Single(s => s.SiteId == "t1").SiteTitle);
            // No rows exist for item 2, so it counts as not pushed anywhere.
            Assert.False(await distribution.IsItemPushedToAnySubSite(source, "News", 2));
        }

        [Fact]
        public void VariationsAreTheItemsSharingItsSource()
        {
            var siteUrl = NewSite("Quicklinks");
            using (var ctx = new ClientContext(siteUrl))
            {
                var list = ctx.Web.Lists.GetByTitle("Quicklinks");
                // Items 1 and 2 share AkId 1 in two languages, and item 3 has AkId 3.
                foreach (var (source, language, code) in new[] { (1, 1033, "en-US"), (1, 1036, "fr-FR"), (3, 1033, "en-US") })
                {
                    var item = list.AddItem(new ListItemCreationInformation());
                    item["AkId"] = source; item["AkLanguageId"] = language; item["AkLanguageCode"] = code;
                    item.Update();
                }
                ctx.ExecuteQuery();
            }

            // Item 2 has AkId 1, so its variations are the items with AkId 1: items 1 and 2 in
            // en-US and fr-FR, with item 3 left out.
            var variations = Service<IContentTypeService>(siteUrl).GetContentVariations("Quicklinks", 2);
            Assert.Equal(new[] { "en-US", "fr-FR" }, variations.Select(v => v.AkLanguageCode).OrderBy(c => c));
            Assert.All(variations, v => Assert.Equal(1, v.AkId));
        }

        [Fact]
        public async Task ItemsAreExportedForTranslationIntoTheXliffLibrary()
        {
            var siteUrl = NewSite("News");
            using (var ctx = new ClientContext(siteUrl))
            {
                // The XLIFF library is created beforehand, because the export writes its file
                // there.
                ctx.Web.Lists.Add(new ListCreationInformation { Title = AppSettings.XliffList, TemplateType = (int)ListTemplateType.DocumentLibrary });
                var item = ctx.Web.Lists.GetByTitle("News").AddItem(new ListItemCreationInformation());
                item["Title"] = "Hello"; item["AkId"] = 1;
                item.Update();
                ctx.ExecuteQuery();
            }
            // Only Title is selected for export from News.
            var criteria = new CamlQueryCriteria { ListName = "News", SelectFields = new HashSet<PropertyExpression> { GenericListPropertyExpression.GetStringProperty("Title") } };

            // Exports from en-US to fr-FR. The return is a path whose file name is used below to
            // find the stored file.
            var file = await Service<IContentTypeService>(siteUrl).ExportForTranslation(new List<CamlQueryCriteria> { criteria }, "en-US", "fr-FR", new Paging(1, 100));
            Assert.NotEqual("", file);
            using (var ctx = new ClientContext(siteUrl))
            {
                // The library sits under the site's path, so the URL is built from the site path,
                // the library name and the returned file name.
                var stored = ctx.Web.GetFileByServerRelativeUrl(new Uri(siteUrl).AbsolutePath + "/" + AppSettings.XliffList + "/" + Path.GetFileName(file));
                var stream = stored.OpenBinaryStream();
                // The stream's Value becomes readable only after ExecuteQuery runs.
                ctx.ExecuteQuery();
                var xlf = new StreamReader(stream.Value).ReadToEnd();
                // trgLang is the XLIFF 2 target-language attribute, so the export carries the
                // requested target.
                Assert.Contains("trgLang=\"fr-FR\"", xlf);
                Assert.Contains("Hello", xlf);
            }
        }
    }
}
