/*
 * Adds content-app wiring to the MVC default controller factory. For a controller that implements
 * IContentAppController and sits under an area route, it looks up the content app named after the
 * area and, if one exists, gives it a layout and a service before handing it to the controller.
 */
using Zenlatro.Interchange.Core.Interfaces;
using static Zenlatro.Logging.TraceEvents;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Zenlatro.Interchange.Core.Factory
{
    public class ContentAppScafoldingControllerFactory : DefaultControllerFactory
    {
        protected override IController GetControllerInstance(RequestContext requestContext, Type controllerType)
        {
            IController controller = base.GetControllerInstance(requestContext, controllerType);
            // Other controllers are returned exactly as the base factory created them.
            if (controller is IContentAppController)
            {
                if (requestContext.RouteData.Values != null)
                {
                    IContentAppController c = ((IContentAppController)controller);
                    if (requestContext.RouteData.DataTokens.ContainsKey("area"))
                    {
                        var app = requestContext.RouteData.DataTokens["area"].ToString();
                        // Passing a non-empty area rebuilds the MEF container on every such
                        // request. A null result, meaning no app with that name, leaves the
                        // controller's content app unset.
                        IContentApp ca = ContentAppFactory.GetContentAppInstance(app);
                        if (ca != null)
                        {
                            // The layout path and a newly resolved service are set on each request
                            // before the app is attached to the controller.
                            ca.Layout = "/Views/Shared/_Layout.cshtml";
                            ca.Service = ObjectFactory.Get<IContentAppService>();
                            c.ContentApp = ca;
                        }
                    }
                }
            }
            return controller;
        }

        /// <summary>
        /// Disposes the controller directly instead of calling the base release logic.
        /// </summary>
        public override void ReleaseController(IController controller)
        {
            ((IDisposable)controller).Dispose();
        }
    }
}
