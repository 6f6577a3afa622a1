using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using Unity;
using Zenlatro.Common;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Implementation;
using Zenlatro.Common.Interfaces;
using Zenlatro.Infrastructure.Caching;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Services;
using Zenlatro.Interchange.Services.Repository;
using Zenlatro.Interchange.Services.State;
using Zenlatro.Interchange.Services.Storage;

namespace Zenlatro.Examples.InterchangeServices
{
    /// <summary>
    /// The web app's part, which this tree does not hold: the library's services into the Unity
    /// container behind ObjectFactory, the AppManager slots, and a request with its session.
    /// </summary>
    public static class CompositionRoot
    {
        public static void Wire()
        {
            var container = new UnityContainer();
            // Each service contract of Interchange.Core to the library class that implements it.
            foreach (var type in typeof(BaseService).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsNested))
            {
                foreach (var contract in type.GetInterfaces().Where(i => i.Namespace.StartsWith("Zenlatro.Interchange.Core.Interfaces") && !container.IsRegistered(i)))
                {
                    container.RegisterType(contract, type);
                }
            }
            // The table storage behind the distribution records (a Common contract, not a Core one).
            container.RegisterType(typeof(IEntityStorage), typeof(AzureTableStorage));
            // One Cosmos DB client (the CosmosDb settings) for all the Cosmos repositories.
            container.RegisterSingleton<CosmosDbClient>();
            // The queues of background work (a Common contract).
            container.RegisterType(typeof(IQueueService), typeof(AzureQueueService));
            ObjectFactory.Container = container;

            AppManager.AppSettingsConfigSection = new HostAppSettings();
            AppManager.SessionState = new SessionState();
            AppManager.ApplicationState = new ApplicationState();
            AppManager.Cookie = new CookieState("zenlatro", true, true);
            AppManager.HttpUtility = new HttpContextUtility();
            AppManager.FileService = new NtFileService();
            AppManager.CryptoService = new AesCryptoService();
            AppManager.Caching = new MemoryCachingService();
            AppManager.DssConfig = new DssConfig();
        }

        /// <summary>
        /// The Cosmos database and the containers named, each keyed on /PartitionKey, made where the app is
        /// deployed; here before the repositories use them.
        /// </summary>
        public static void MakeCosmosContainers(params ContainerExplorer[] containers)
        {
            var cosmos = ObjectFactory.Resolve<CosmosDbClient>();
            cosmos.Client.CreateDatabaseIfNotExistsAsync(cosmos.Database.Id).GetAwaiter().GetResult();
            foreach (var container in containers)
            {
                cosmos.Database.CreateContainerIfNotExistsAsync(container.Name, "/PartitionKey").GetAwaiter().GetResult();
            }
        }

        /// <summary>A request the host would hand over: app-relative paths map into the app folder.</summary>
        sealed class AppWorkerRequest : System.Web.Hosting.SimpleWorkerRequest
        {
            public AppWorkerRequest(string page, string query) : base("/", AppDomain.CurrentDomain.BaseDirectory, page, query, new StringWriter()) { }

            public override string MapPath(string virtualPath) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, virtualPath.TrimStart('~', '/'));
        }

        /// <summary>
        /// The app's settings, from the host's own configuration file: once a request is current,
        /// System.Web answers ConfigurationManager.AppSettings from a web.config, which a console host has not.
        /// </summary>
        sealed class HostAppSettings : IAppSettingsConfigSection
        {
            readonly KeyValueConfigurationCollection settings = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None).AppSettings.Settings;

            public string Get(string key) => settings[key]?.Value;
        }

        /// <summary>
        /// An HTTP request to the app at a URL, with an in-memory session. The app's physical and
        /// virtual paths are what an ASP.NET host sets; System.Web's configuration needs them.
        /// </summary>
        public static void BeginRequest(string url)
        {
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            var uri = new Uri(url);
            var context = new HttpContext(new AppWorkerRequest(uri.AbsolutePath.TrimStart('/'), uri.Query.TrimStart('?')));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(Guid.NewGuid().ToString("N"),
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
        }
    }
}
