/*
 * Lists management apps found by reflection over the assemblies already loaded in the app domain,
 * not through MEF. Each concrete type that implements IManagementApp is created once, and its
 * properties are copied into a response marked as an enabled default app. Failures are logged and
 * skipped, per assembly or for the whole scan, so the result is always a list, possibly empty.
 * GetInstances mirrors the MEF lookup in ContentAppFactory but reads this class's own container.
 */
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Interfaces;
using static Zenlatro.Logging.TraceEvents;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;

namespace Zenlatro.Interchange.Core.Factory
{
    public class ManagementAppFactory
    {
        private static readonly CompositionContainer _container;

        public static List<ManagementAppTypeResponse> GetManagementApps(bool loadDefaultApps)
        {
            List<ManagementAppTypeResponse> appTypes = new List<ManagementAppTypeResponse>();
            try
            {
                // With loadDefaultApps false the result is always an empty list.
                if (loadDefaultApps)
                {
                    appTypes.AddRange(GetDefaultApps());
                }
           
            }
            catch (Exception e)
            {
                Log.Debug($"GetManagementApps Error - Gerneral Exception: {e.Message}");
            }
            return appTypes;
        }


        //Get Default Apps
        private static List<ManagementAppTypeResponse> GetDefaultApps()
        {
            List<ManagementAppTypeResponse> appTypes = new List<ManagementAppTypeResponse>();
            
            try
            {
                // Get the type of the interface that defines default apps
                var interfaceType = typeof(IManagementApp);

                // Get all assemblies in the current application domain
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();

                foreach (var assembly in assemblies)
                {
                    // GetTypes can throw when some types cannot load; this per-assembly catch
                    // keeps the scan going for the other assemblies but skips every type in the
                    // failing one.
                    try
                    {
                        // Find types that implement the default app interface
                        var types = assembly.GetTypes().Where(type => type != interfaceType && interfaceType.IsAssignableFrom(type)).ToList();

                        foreach (var type in types)
                        {
                            if (!type.IsAbstract) // Ensure the type is not abstract
                            {
                                // Create instance of the default app
                                var instance = (IManagementApp)Activator.CreateInstance(type);


                                // Add default app details to the list
                                appTypes.Add(new ManagementAppTypeResponse()
                                {
                                    Name = instance.Title,
                                    Id = instance.Id,
                                    Icon = instance.Icon,
                                    Enabled = true, // Default apps are always enabled
                                    EnabledOnSubsites = instance.EnabledOnSubsites,
                                    AppRedirectUrl = instance.AppRedirectUrl,
                                    AppType = AppCategory.Default,
                                    ManagementAppDeploymentMode = instance.ManagementAppDeploymentMode
                                });
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        Log.Debug($"GetDefaultApps Error - Gerneral Exception: {e.Message}");
                    }
                }
  
                
            }
            catch (Exception e)
            {
                Log.Debug($"GetDefaultApps Error - Gerneral Exception: {e.Message}");
            }

            return appTypes;
        }

        /// <summary>
        /// Same lazy-export lookup and error handling as ContentAppFactory.GetInstances, applied to
        /// this class's _container.
        /// </summary>
        public static List<Lazy<T>> GetInstances<T>(string contractName = null)
        {
            List<Lazy<T>> instances = new List<Lazy<T>>();
            try
            {
                if (_container == null) return instances;
                var allInstances = !string.IsNullOrWhiteSpace(contractName) ? _container.GetExports<T>(contractName) : _container.GetExports<T>();
                if(allInstances != null && allInstances.ToList().Count > 0)
                {
                    instances = allInstances.ToList();
                }               
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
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
