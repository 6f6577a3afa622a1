using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Client;
using Zenlatro.SiteDeployer.Common;
using Xunit;

namespace Zenlatro.SiteDeployer.Tests
{
    /// <summary>
    /// A new site in the SharePoint stand-in and a copy of the sample definition, run through the deployer's
    /// own step runner; the base of the test classes that deploy to a site and read back what it holds.
    /// </summary>
    public abstract class DeployerSite
    {
        protected readonly string _url = "http://127.0.0.1/sites/t" + Guid.NewGuid().ToString("N");
        protected readonly string _env = Path.Combine(Path.GetTempPath(), "sd-" + Guid.NewGuid().ToString("N")) + "/";

        protected DeployerSite()
        {
            var sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                var target = _env + file.Substring(sample.Length + 1);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                System.IO.File.Copy(file, target);
            }
        }

        protected MultiDeploymentStatus Run(params string[] steps) => Run(_ => { }, steps);

        protected MultiDeploymentStatus Run(Action<SiteDeployerProperties> set, params string[] steps)
        {
            var properties = Program.ReadProperties();
            properties.EnvironmentalPath = _env;
            set(properties);
            var sites = new List<MultiDeploymentSite> { new MultiDeploymentSite { Url = _url } };
            return Program.Deploy(sites, steps.ToList(), properties).Single();
        }

        /// <summary>Provisions the lists and their data, then runs the given steps; all must succeed.</summary>
        protected void Deploy(params string[] steps)
        {
            var status = Run(new[] { "Provisioning Lists", "Add/Update List Items" }.Concat(steps).ToArray());
            Assert.True(status.Success, status.Message);
        }

        /// <summary>Writes a file of the sample definition's copy, by its path under SiteDefinitions/Sample.</summary>
        protected void Write(string definitionFile, string text)
        {
            var path = _env + "SiteDefinitions/Sample/" + definitionFile;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
        }

        protected List<ListItem> Items(string listTitle)
        {
            var ctx = new ClientContext(_url);
            var items = ctx.Web.Lists.GetByTitle(listTitle).GetItems(CamlQuery.CreateAllItemsQuery());
            ctx.Load(items);
            ctx.ExecuteQuery();
            return items.ToList();
        }

        /// <summary>The site's file at a URL relative to the site, loaded through a new context (its <c>Context</c>).</summary>
        protected Microsoft.SharePoint.Client.File FileAt(string webRelativeUrl)
        {
            var ctx = new ClientContext(_url);
            var file = ctx.Web.GetFileByServerRelativeUrl(new Uri(_url).AbsolutePath + "/" + webRelativeUrl);
            ctx.Load(file);
            ctx.ExecuteQuery();
            return file;
        }
    }
}
