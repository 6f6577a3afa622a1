/*
 * Finds content apps and their controllers through a MEF container built from assemblies in the
 * "target/temp" folder under the application base directory. RegisterBinaries builds the container
 * and stores it in a static field. Every lookup then goes through GetInstances, which returns lazy
 * exports and turns any failure into an empty list. Apps are matched by type name without regard
 * to case, and controllers by namespace and by type name with "controller" stripped. Until
 * RegisterBinaries has run, every lookup returns an empty list or null.
 */
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Interfaces;
using static Zenlatro.Logging.TraceEvents;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Zenlatro.Interchange.Core.Factory
{
    public class ContentAppFactory
    {
        /// <summary>
        /// Shared by all callers and replaced outright by each RegisterBinaries call; a lookup uses
        /// whichever container was assigned last.
        /// </summary>
        private static CompositionContainer _container;
        private static DirectoryCatalog _baseDirectoryCatalog;
        private static DirectoryCatalog _targetTempDirectoryCatalog;
        public static void RegisterBinaries()
        {
            Log.Debug($"1 - IC - Multiple Sites - ContentAppFactory => RegisterBinaries() = Building Container");
            var catalog = new AggregateCatalog();

            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // For a base directory of C:\site\ this gives C:\site\target\temp.
            var targetTempDirectory = Path.Combine(baseDirectory, "target", "temp");

            // When the folder is missing, the aggregate catalog stays empty, so the container
            // exports nothing and every lookup comes back empty.
            if (Directory.Exists(targetTempDirectory))
            {
                _targetTempDirectoryCatalog = new DirectoryCatalog(targetTempDirectory);
                catalog.Catalogs.Add(_targetTempDirectoryCatalog);
            }


            // Passing true makes the container thread-safe, because concurrent requests can read
            // it.
            var container = new System.ComponentModel.Composition.Hosting.CompositionContainer(catalog, true);
            container.ComposeParts();
            _container = container;
        }

        public static void RefreshTempDirectoryCatalog()
        {
            // Refresh rescans the folder so assemblies added or removed since registration show
            // up; it does nothing when the folder was absent at registration.
            _targetTempDirectoryCatalog?.Refresh();
        }
        public static List<ContentAppTypeResponse> GetContentApps()
        {
            List<ContentAppTypeResponse> appTypes = new List<ContentAppTypeResponse>();
            // An exception from any app stops the loop and is logged, and the apps gathered before
            // it are still returned.
            try
            {
                foreach (var export in GetInstances<IContentApp>())
                {
                    var instance = export.Value;
                    Log.Debug($"1 - IC - Multiple Sites - GetContentAppsAppType => AppType = Custom");
                    Log.Debug($"1 - IC - Multiple Sites - GetContentAppsAppType => Name = {instance.GetType().Name}");
                    Log.Debug($"1 - IC - Multiple Sites - GetContentAppsAppType => UserSettings = {JsonConvert.SerializeObject(instance.UserSettings)}");
                    Log.Debug($"1 - IC - Multiple Sites - GetContentAppsAppType => SharepointURL = {instance.SharepointURL}");
                    Log.Debug($"1 - IC - Multiple Sites - GetContentAppsAppType => AdminGroup = {instance.AdminGroup}");
                    Log.Debug($"1 - IC - Multiple Sites - GetContentAppsAppType => ListName = {instance.ListName}");
                    Log.Debug($"1 - IC - Multiple Sites - GetContentAppsAppType => ListId = {instance.ListId}");

                    appTypes.Add(new ContentAppTypeResponse()
                    {
                        AppType = AppCategory.Custom,
                        Name = instance.GetType().Name,
                        UserSettings = instance.UserSettings,
                        SharepointURL = instance.SharepointURL,
                        AdminGroup = instance.AdminGroup,
                        ListName = instance.ListName,
                        ListId = instance.ListId

                    });
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }

            return appTypes;
        }
        public static List<CustomSettingsField> GetCustomSettings(string app)
        {
            List<CustomSettingsField> csf = new List<CustomSettingsField>();

            foreach (var export in GetInstances<IContentApp>())
            {
                var instance = export.Value;
                // The comparison ignores case. When several types match, the last one wins, and
                // with no match the result is the empty list.
                if (instance.GetType().Name.ToLower() == app.ToLower())
                {
                    csf = instance.UserSettings;
                }
            }
            return csf;
        }

        public static IContentApp GetContentAppInstance(string app)
        {
            
            // Only a non-empty name rebuilds the container; a null name uses the existing
            // container and takes the app name from the route instead.
            if (!string.IsNullOrEmpty(app))
            {
                RegisterBinaries();
            }
            IContentApp ca = null;
            Log.Debug($"1 - IC - Multiple Sites - GetContentAppInstance() => app is NULL => {app == null}");
            // The MVC area registered for the current route serves as the app name when none is
            // passed.
            if (app == null) //check route data 
            {
                Log.Debug($"1 - IC - Multiple Sites - GetContentAppInstance() => Area is NULL => {!HttpContext.Current.Request.RequestContext.RouteData.DataTokens.ContainsKey("area")}");
                if (HttpContext.Current.Request.RequestContext.RouteData.DataTokens.ContainsKey("area"))
                {
                    app = HttpContext.Current.Request.RequestContext.RouteData.DataTokens["area"].ToString();
                }
            }
            Log.Debug($"1 - IC - Multiple Sites - GetContentAppInstance() => app => {app}");
            foreach (var export in GetInstances<IContentApp>())
            {
                var instance = export.Value;
                // If several exports match, the last one is kept; with no match the method returns
                // null.
                if (instance.GetType().Name.ToLower() == app.ToLower())
                {
                    Log.Debug($"1 - IC - Multiple Sites - GetContentAppInstance() => found app => {app}");
                    ca = instance;
                }
            }
            return ca;
        }
        public static Controller GetContentAppController(string ns, string name)
        {
            
            Controller controller = null;

            foreach (var export in GetInstances<IContentAppController>())
            {
                var instance = export.Value;
                if (instance != null)
                {
                    // Namespaces must match exactly, including case.
                    if (instance.GetType().Namespace == ns)
                    {
                        // Every "controller" substring is removed after lowercasing, so
                        // "NewsController" becomes "news" and matches a name of "News".
                        if (instance.GetType().Name.ToLower().Replace("controller", "") == name.ToLower())
                        {
                            // A new controller is built from the export's type rather than reusing
                            // the exported object, which requires a public parameterless
                            // constructor.
                            controller = (Controller)Activator.CreateInstance(instance.GetType());
                        }
                    }
                }
            }
            return controller;
        }

        public static T GetInstance<T>(string contractName = null)
        {
            var instance = default(T);
            if (_container == null) return instance; 
            try
            {
                // MEF's GetExportedValue throws when there are zero exports or more than one; the
                // empty catch turns either case into default(T).
                instance = !string.IsNullOrWhiteSpace(contractName) ? _container.GetExportedValue<T>(contractName) : _container.GetExportedValue<T>();
            }
            catch (Exception)
            {

            }
            return instance;
        }

        public static List<Lazy<T>> GetInstances<T>(string contractName = null)
        {
            List<Lazy<T>> instances = new List<Lazy<T>>();
            try
            {
                if (_container == null) return instances;
                // The exports are lazy, so a part is created only when its Value is read, and
                // every caller above reads it.
                var allInstances = !string.IsNullOrWhiteSpace(contractName) ? _container.GetExports<T>(contractName) : _container.GetExports<T>();
                if (allInstances != null && allInstances.ToList().Count > 0)
                {
                    instances = allInstances.ToList();
                }
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                // Loader exceptions name each type that failed to load. After either catch, the
                // list returned is empty.
                Log.Debug($"GetInstances<T> Error - Most likely caused by references not put in \\target directory: {e.Message}");

                foreach (Exception loaderException in e.LoaderExceptions)
                {
                    Log.Debug(loaderException.Message);
                }
            }
            catch (Exception e)
            {

                Log.Debug($"GetInstances<T> Error - Gerneral Exception: {e.Message}");
            }
            return instances;
        }
    }
}
