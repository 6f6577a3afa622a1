using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;

namespace Zenlatro.Examples.InterchangeServices
{
    /// <summary>
    /// Wires the library as its web app would, makes a site with an "Announcements" list in the
    /// SharePoint stand-in, then adds an item through the list service and reads it back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var siteUrl = args.FirstOrDefault() ?? "http://127.0.0.1/sites/intranet";
            CompositionRoot.Wire();
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx?SPHostUrl=" + Uri.EscapeDataString(siteUrl));

            using (var ctx = new ClientContext(siteUrl))
            {
                if (ctx.Web.Lists.Cast<List>().All(l => l.Title != "Announcements"))
                {
                    var list = ctx.Web.Lists.Add(new ListCreationInformation { Title = "Announcements", TemplateType = (int)ListTemplateType.GenericList });
                    list.Fields.AddFieldAsXml("<Field Type=\"Note\" Name=\"Body\" DisplayName=\"Body\" />", true, AddFieldOptions.AddFieldInternalNameHint);
                    ctx.ExecuteQuery();
                }
            }

            var lists = ObjectFactory.Get<IListService>();
            lists.SpCurrentSiteUrl = siteUrl;
            lists.SpAccessToken = "Credential {\"UserName\":\"editor\",\"Password\":\"example\",\"Domain\":\"INTRANET\"}";

            var title = "Welcome " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var id = lists.AddListContent("Announcements", "Title", title, new Dictionary<string, string> { { "Title", title }, { "Body", "Added through the list service." } }, languageNeutralQuery: true);
            Console.WriteLine($"Added item {id} to Announcements on {siteUrl}");

            var items = lists.GetItemsFromList("Announcements", new Dictionary<string, string> { { "Title", title } }, new List<string> { "ID", "Title", "Body" }, languageNeutralQuery: true);
            foreach (var item in items)
            {
                Console.WriteLine($"Read back item {item.Id}: {item["Title"]} - {item["Body"]}");
            }
            return items.Count == 1 ? 0 : 1;
        }
    }
}
