/*
 * Resolves MVC controllers, first through the standard factory and otherwise through
 * ContentAppFactory using the route's namespace, then equips content app controllers with a
 * ContentApp built for the route's area. When the route also carries an id, the app item and its
 * configuration are loaded through IAppService to fill the content app's title, list id, list name
 * and user settings. Controllers are released by disposing them if they implement IDisposable.
 */
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using static Zenlatro.Logging.TraceEvents;
using System;
using Zenlatro.Interchange.Core.Entities;
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Utilities;
using Newtonsoft.Json;
using Zenlatro.Interchange.Core.Interfaces;

namespace Zenlatro.Interchange.Core.Factory
{
    public class ContentAppControllerFactory : IControllerFactory
    {
        /// <summary>
        /// Created once per factory and reused for every request.
        /// </summary>
        private readonly DefaultControllerFactory _defaultControllerFactory;

        public ContentAppControllerFactory()
        {
            _defaultControllerFactory = new DefaultControllerFactory();
        }

        /// <summary>
        /// Tries normal MVC resolution first and falls back to a content app controller from the
        /// route's first namespace. Any IContentAppController on an area route whose area names an
        /// exported content app gets a freshly built ContentApp.
        /// </summary>
        public IController CreateController(RequestContext requestContext, string controllerName)
        {
            IController controller = null;
            try
            {
                // DefaultControllerFactory throws when no controller type matches the name, so an
                // exception here is the usual way into the fallback below; it is only logged at
                // debug level.
                controller = _defaultControllerFactory.CreateController(requestContext, controllerName);
            }
            catch (Exception ex)
            {
                Log.Debug("ContentAppControllerFactory.CreateController() controllerName: '" + controllerName + "' - Issue with Controller - " + ex.Message);
            }

            // Routes without data tokens skip both the fallback and the content app setup, so
            // whatever the default factory gave, even null, is returned.
            if (requestContext.RouteData.DataTokens.Count > 0)
            {
                if(controller == null)
                {
                    if (requestContext.RouteData.DataTokens.ContainsKey("namespaces"))
                    {
                        // Only the first registered namespace is tried.
                        var ns = (string[])requestContext.RouteData.DataTokens["Namespaces"];
                        controller = ContentAppFactory.GetContentAppController(ns[0], controllerName);
                    }
                }

                // Applies to controllers from either source; without an area token the controller
                // is returned with no content app set.
                if (controller is IContentAppController cntrl)
                {
                    if (requestContext.RouteData.DataTokens.ContainsKey("area"))
                    {
                        Log.Debug(string.Format("1 - IC - Multiple Sites - CreateController() => RouteData.DataTokens[area] = {0}", requestContext.RouteData.DataTokens["area"]));
                        Log.Debug(string.Format("1 - IC - Multiple Sites - CreateController() => RouteData.Values.Contains[id] = {0}", requestContext.RouteData.Values.ContainsKey("id")));

                        // Build the information about the new content app from the factory
                        var area = requestContext.RouteData.DataTokens["area"].ToString();
                        // The area name selects which content app is built, so each area yields
                        // its own instance.
                        var contApp = ContentAppFactory.GetContentAppInstance(area);
                        // No app with that name leaves the controller's content app unset.
                        if (contApp == null)
                        {
                            return controller;
                        }
                        Log.Debug("1 - IC - Multiple Sites - CreateController() => SharepointURL => " + contApp.SharepointURL);

                        // Defaults for every content app: the blank layout and an empty settings
                        // list, which stay unless a configuration is found below.
                        contApp.Service = ObjectFactory.Get<IContentAppService>();
                        contApp.Layout = "~/Views/Common/_Blank.cshtml";
                        contApp.UserSettings = new List<CustomSettingsField>();

                        if (requestContext.RouteData.Values.ContainsKey("id"))
                        {
                            Log.Debug(string.Format("1 - IC - Multiple Sites - CreateController() => RouteData.Values[id] = {0}", requestContext.RouteData.Values["id"]));
                            
                            var appService = ObjectFactory.Get<IAppService>();
                            // The route id is passed as a string; the app found from it is the
                            // input for the configuration read next.
                            var app = appService.GetItemFromAppId(requestContext.RouteData.Values["id"].ToString(), true, false);
                            Log.Debug("1 - IC - Multiple Sites - CreateController() => App.Name = " + app.Name);
                            Log.Debug("1 - IC - Multiple Sites - CreateController() => App.SiteId = " + app.SiteId);
                            Log.Debug("1 - IC - Multiple Sites - CreateController() => App.InstanceId = " + app.InstanceId);

                            var config = appService.GetItemConfiguration(app);
                            Log.Debug("1 - IC - Multiple Sites - CreateController() => Config.Name = " + config?.Name);
                            Log.Debug("1 - IC - Multiple Sites - CreateController() => Config.SiteId = " + config?.SiteId + " (siteid => " + CoreUtility.GetPipedSiteIdWebId() + ")");
                            Log.Debug("1 - IC - Multiple Sites - CreateController() => Config.InstanceId = " + config?.InstanceId);
                            Log.Debug("1 - IC - Multiple Sites - CreateController() => Config.Id (listid) = " + config?.Id);
                            
                            if (config != null)
                            {
                                Log.Debug("1 - IC - Multiple Sites - CreateController() => Config.CustomSettings = " + JsonConvert.SerializeObject(config.CustomSettings));
                                contApp.UserSettings = config.CustomSettings;
                                contApp.Title = config.Name;
                                contApp.ListId = config.Id;
                                if(config.Locations != null && config.Locations.Count > 0)
                                {
                                    // Slashes are stripped from the first location, e.g.
                                    // "/Documents/" becomes "Documents"; any further locations are
                                    // not used.
                                    contApp.ListName = config.Locations[0].Replace("/", "");
                                    Log.Debug("1 - IC - Multiple Sites - CreateController() =>config.Locations[0] (listname) = " + contApp.ListName);
                                }
                            } else
                            {
                                // A route with an id but no readable configuration aborts
                                // controller creation; the exception leaves CreateController
                                // unhandled.
                                throw new Exception("Could not read dss.config, please re-login");
                            }
                        }


                        

                        // This is the important part, where we inject the site information down to the controller because each site 
                        // will have it's own area name.
                        cntrl.ContentApp = contApp;
                    }
                }
            }
            // May be null when neither the default factory nor the fallback produced a controller.
            return controller;
        }

        public SessionStateBehavior GetControllerSessionBehavior(RequestContext requestContext, string controllerName)
        {
            // Every controller, content app controllers included, gets default session behaviour.
            return SessionStateBehavior.Default;
        }

        public void ReleaseController(IController controller)
        {
            // Controllers that are not IDisposable are left alone.
            if (controller is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }
}
