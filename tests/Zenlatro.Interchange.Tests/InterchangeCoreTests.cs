/*
 * Unit tests of Interchange core pieces: licence key parsing by FeatureDefinitions, recurrence
 * expansion in CoreUtility, XLIFF 2.0 documents, ZipUtility, plugin discovery by the content and
 * management app factories, and service creation by ObjectFactory. The assembly attribute turns
 * off parallel test runs, so tests that set static state, such as ObjectFactory.Container or the
 * factories' registered binaries, run apart from other classes. TestContentApp, TestService and
 * TestManagementApp are minimal implementations that the plugin and factory tests look up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Unity;
using Xunit;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Core.Xliff20;

// Mono's JIT has crashed (SIGSEGV in mono_metadata_decode_row) compiling a test method while other test classes load
// assemblies in parallel: the classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenlatro.Interchange.Tests
{
    public class InterchangeCoreTests
    {
        [Theory]
        [InlineData("", "Feature activation key is empty.")]
        [InlineData("no-separator", "Invalid key parts.")]
        public void MissingOrMalformedLicenceKeyIsRefused(string key, string message)
        {
            // Each bad key yields exactly one error, checked with Single, whose text names the
            // fault.
            var features = new FeatureDefinitions(key);
            Assert.False(features.IsValid);
            Assert.Equal(message, features.ErrroMessages.Single().Message);
        }

        [Fact]
        public void ForgedLicenceKeyIsRefused()
        {
            var body = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"PK\":\"<RSAKeyValue/>\",\"K\":\"AAAA\"}"));
            // The key has the tilde separator and a Base64 JSON body, so it gets past both cases
            // of the Theory above, yet it is still invalid and WorkspaceEnabled stays off.
            var features = new FeatureDefinitions("x~" + body);
            Assert.False(features.IsValid);
            Assert.False(features.WorkspaceEnabled);
        }

        [Fact]
        public void WeeklyRecurrenceEndsOnItsLastOccurrence()
        {
            // Mondays and Wednesdays every week, four instances, from Monday 1 January 2024
            // 9:00-10:00: the instances fall on Jan 1, 3, 8 and 10.
            var xml = "<recurrence><rule><firstDayOfWeek>su</firstDayOfWeek><repeat><weekly mo=\"TRUE\" we=\"TRUE\" weekFrequency=\"1\" /></repeat>"
                      + "<repeatInstances>4</repeatInstances></rule></recurrence>";
            var fields = RecurrenceTests.EventFields(xml);

            Assert.True(CoreUtility.ProcessRecurrenceData(fields, out var seconds));
            // 3600 seconds, equal to the one-hour span of the event from 9:00 to 10:00.
            Assert.Equal(3600, seconds);
            // EndDate is rewritten in the list to the end of the fourth instance, Wednesday 10
            // January at 10:00.
            Assert.Equal(new DateTime(2024, 1, 10, 10, 0, 0), fields.Single(f => f.Id == "EndDate").Value);
        }

        [Fact]
        public void XliffUnitsAreWrittenAndReadBack()
        {
            var doc = new XlfDocument("en-US", "fr-FR", "News", "News");
            // Unit id 12:345 with one tuple of name, source text and target text.
            doc.File.AddTransUnit("12:345", new[] { Tuple.Create("Title", "Hello", "Bonjour") });
            // Save writes to doc.FileName, which the reread below opens.
            doc.Save();

            var reread = new XlfDocument(doc.FileName);
            Assert.Equal("12:345", reread.File.GetTransUnit("12:345").GetId());
            Assert.False(reread.File.TryGetTransUnit("99:1", out _));
            // Elements are matched by LocalName, so the XLIFF namespace on them does not have to
            // be named.
            var segment = XDocument.Load(doc.FileName).Descendants().Single(e => e.Name.LocalName == "segment");
            Assert.Equal("Bonjour", segment.Elements().Single(e => e.Name.LocalName == "target").Value);
        }

        [Fact]
        public void ZipAndUnzipRoundTrip()
        {
            // A fresh temp folder per run, so leftover files cannot satisfy the assertion.
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(root, "src", "sub"));
            File.WriteAllText(Path.Combine(root, "src", "sub", "a.txt"), "hello");

            // Zips the src folder, with its sub folder, into out/files.zip; UnZip then extracts
            // that file into dst.
            ZipUtility.Zip(Path.Combine(root, "src"), Path.Combine(root, "out"), "files.zip");
            ZipUtility.UnZip(Path.Combine(root, "dst"), Path.Combine(root, "out", "files.zip"), true);

            // The relative path sub/a.txt survives the round trip along with the text.
            Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "dst", "sub", "a.txt")));
        }

        [Fact]
        public void PluginContentAndManagementAppsAreLoaded()
        {
            // The test assembly is copied as plugin.dll into target/temp under the base directory,
            // the folder this test relies on RegisterBinaries scanning.
            var target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "target", "temp");
            Directory.CreateDirectory(target);
            File.Copy(typeof(TestContentApp).Assembly.Location, Path.Combine(target, "plugin.dll"), true);

            ContentAppFactory.RegisterBinaries();

            // Found through its Export attribute, with its ListName default of News.
            Assert.Contains(ContentAppFactory.GetContentApps(), a => a.Name == nameof(TestContentApp) && a.ListName == "News");
            // The instance lookup here uses the lowercased class name.
            Assert.IsType<TestContentApp>(ContentAppFactory.GetContentAppInstance("testcontentapp"));
            // TestManagementApp is listed by its Id and reported with the Default category.
            Assert.Contains(ManagementAppFactory.GetManagementApps(true), a => a.Id == "test-admin" && a.AppType == AppCategory.Default);
        }

        [Fact]
        public void ObjectFactoryHandsServicesTheirContextWithTheSubsite()
        {
            // Replaces the global container with one that knows only TestService; the assignment
            // stays after the test ends.
            ObjectFactory.Container = new UnityContainer().RegisterType<IBaseService, TestService>();
            var service = ObjectFactory.Get<IBaseService>(new ApplicationContext(), "sub1");
            Assert.IsType<TestService>(service);
            // The subsite argument of Get ends up in the context's Settings under Subsite.
            Assert.Equal("sub1", service.Context.Settings["Subsite"]);
        }
    }

    /// <summary>
    /// MEF export under the IContentApp contract, which marks the class for the plugin discovery
    /// test.
    /// </summary>
    [Export(typeof(IContentApp))]
    public class TestContentApp : IContentApp
    {
        public List<CustomSettingsField> UserSettings { get; set; } = new List<CustomSettingsField>();
        /// <summary>
        /// A new empty list on each read.
        /// </summary>
        public List<CustomNavigationItem> Navigation => new List<CustomNavigationItem>();
        public IContentAppService Service { get; set; }
        public string Title { get; set; } = "Test";
        public string ListName { get; set; } = "News";
        public string AdminGroup { get; set; }
        public string SharepointURL { get; set; }
        public string ListId { get; set; }
        public string Layout { get; set; }
    }

    public class TestService : IBaseService
    {
        public ApplicationContext Context { get; set; }
        public string SpAccessToken { get; set; }
        public string SpCurrentSiteUrl { get; set; }
        public bool DoNotUpdateCookies { get; set; }
        /// <summary>
        /// Does nothing; the factory test checks only the type and the context.
        /// </summary>
        public void RefreshContext() { }
    }

    public class TestManagementApp : IManagementApp
    {
        public string Title { get; set; } = "Test admin";
        public string AdminGroup { get; set; }
        public string Layout { get; set; }
        /// <summary>
        /// The Id the management app test looks for.
        /// </summary>
        public string Id { get; set; } = "test-admin";
        public string Icon { get; set; }
        public string AppRedirectUrl { get; set; }
        public bool EnabledOnSubsites { get; set; }
        /// <summary>
        /// Always the default value of AppDeploymentMode.
        /// </summary>
        public AppDeploymentMode ManagementAppDeploymentMode => default(AppDeploymentMode);
    }
}
