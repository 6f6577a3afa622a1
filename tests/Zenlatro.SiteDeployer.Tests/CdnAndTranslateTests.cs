using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Zenlatro.SiteDeployer.Common;
using Xunit;

namespace Zenlatro.SiteDeployer.Tests
{
    /// <summary>
    /// The CDN and translation steps run through the deployer's step runner on a copy of the sample
    /// definition, against Azurite and the Translator stand-in at the addresses of the test settings.
    /// </summary>
    public class CdnAndTranslateTests
    {
        private readonly string _env = Path.Combine(Path.GetTempPath(), "sd-" + Guid.NewGuid().ToString("N")) + "/";

        public CdnAndTranslateTests()
        {
            var sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                var target = _env + file.Substring(sample.Length + 1);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        private void Run(string step, Action<SiteDeployerProperties> set)
        {
            var properties = Program.ReadProperties();
            properties.EnvironmentalPath = _env;
            set(properties);
            var sites = new List<MultiDeploymentSite> { new MultiDeploymentSite { Url = "http://127.0.0.1/sites/t" + Guid.NewGuid().ToString("N") } };
            var status = Program.Deploy(sites, new List<string> { step }, properties).Single();
            Assert.True(status.Success, status.Message);
        }

        [Fact]
        public void UploadsTheCdnAssetsToAPublicContainer()
        {
            var container = "cdn" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(_env + "SiteDefinitions/Sample/CDNAssets/Css");
            File.WriteAllText(_env + "SiteDefinitions/Sample/CDNAssets/Css/Test.css", "body { color: navy; }");

            Run("Add Assets To CDN", p =>
            {
                p.CDNAccountName = "devstoreaccount1";
                p.CDNAccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
                p.CDNContainer = container;
            });

            // Read back without credentials: the container lets anyone read its blobs.
            using (var http = new HttpClient())
            {
                var css = http.GetStringAsync("http://127.0.0.1:10000/devstoreaccount1/" + container + "/style%20library/sample/css/test.css").Result;
                Assert.Equal("body { color: navy; }", css);
            }
        }

        [Fact]
        public void TranslatesTheStringsIntoEachLanguageFolder()
        {
            Directory.CreateDirectory(_env + "SiteDefinitions/Sample/Translate/fr");

            Run("Translate", p => p.MachineTranslationKey = "local");

            Assert.Contains("\"greeting\": \"[en-US>fr] Hello\"", File.ReadAllText(_env + "SiteDefinitions/Sample/Translate/fr/strings.fr.js"));
        }
    }
}
