using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Newtonsoft.Json;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Steps;

namespace Zenlatro.SiteDeployer
{
    /// <summary>
    /// Zenlatro.SiteDeployer.exe: runs the steps named in the config, in order, against each site
    /// of the config and prints a MultiDeploymentStatus per site. Exit code 1 when a site failed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var sites = JsonConvert.DeserializeObject<List<MultiDeploymentSite>>(Setting("Sites") ?? "[]");
            var steps = JsonConvert.DeserializeObject<List<string>>(Setting("Steps") ?? "[]");
            var statuses = Deploy(sites, steps, ReadProperties());
            Console.WriteLine(JsonConvert.SerializeObject(statuses, Formatting.Indented));
            return statuses.All(s => s.Success) ? 0 : 1;
        }

        public static SiteDeployerProperties ReadProperties()
        {
            return new SiteDeployerProperties
            {
                AssetDirectory = Setting("AssetDirectory"),
                // A relative path is taken from the program's folder.
                EnvironmentalPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Setting("EnvironmentalPath") ?? ""),
                DestinationDirectory = Setting("DestinationDirectory"),
                AddMasterToRoot = Convert.ToBoolean(Setting("AddMasterToRoot") ?? "false"),
                CDNAccountName = Setting("CDNAccountName"),
                CDNAccountKey = Setting("CDNAccountKey"),
                CDNContainer = Setting("CDNContainer"),
                CDNPrefix = Setting("CDNPrefix"),
                IsMultingualEnabled = Convert.ToBoolean(Setting("IsMultingualEnabled") ?? "false"),
                LanguageId = Setting("LanguageId"),
                MachineTranslationKey = Setting("MachineTranslationKey") ?? string.Empty
            };
        }

        /// <summary>
        /// Runs the named steps, in order, against each site; a step that throws ends that site's
        /// run, and its message goes into the site's status.
        /// </summary>
        public static List<MultiDeploymentStatus> Deploy(List<MultiDeploymentSite> sites, List<string> stepNames, SiteDeployerProperties properties)
        {
            var statuses = new List<MultiDeploymentStatus>();
            foreach (var site in sites)
            {
                SPWrapperBase.CurrentSiteUrl = site.Url;
                var status = new MultiDeploymentStatus { Url = site.Url, Success = true, Message = "Deployed" };
                try
                {
                    foreach (var stepName in stepNames)
                    {
                        var step = CreateStep(stepName);
                        step.Properties = properties;
                        SetStepSettings(step, site);
                        Console.WriteLine($"{site.Url}: {step.StepName}");
                        step.Execute();
                    }
                }
                catch (Exception ex)
                {
                    status.Success = false;
                    status.Message = ex.Message;
                }
                statuses.Add(status);
            }
            return statuses;
        }

        private static ISiteDeployerStep CreateStep(string stepName)
        {
            var stepTypes = typeof(Program).Assembly.GetTypes()
                .Where(t => typeof(ISiteDeployerStep).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
            foreach (var type in stepTypes)
            {
                var step = (ISiteDeployerStep)Activator.CreateInstance(type, true);
                if (step.StepName.Equals(stepName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return step;
                }
            }
            throw new ArgumentException("Unknown step: " + stepName);
        }

        /// <summary>
        /// The settings two steps take besides the properties: the page cache's site, management
        /// API and query key, and the SPA web part properties.
        /// </summary>
        private static void SetStepSettings(ISiteDeployerStep step, MultiDeploymentSite site)
        {
            if (step is UpdatePageCache pageCache)
            {
                pageCache.SpUrl = site.Url;
                pageCache.AppManagerUrl = Setting("AppManagerUrl");
                pageCache.AkQueryKey = Setting("AkQueryKey");
            }
            else if (step is UpdateSpaProperties spaProperties)
            {
                spaProperties.SPAProperties = JsonConvert.DeserializeObject<Dictionary<string, object>>(Setting("SPAProperties") ?? "{}");
            }
        }

        private static string Setting(string name) => ConfigurationManager.AppSettings["zenlatro:" + name];
    }
}
