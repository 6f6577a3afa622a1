// Stand-in for Microsoft.Web.Administration (IIS, not served): ServerManager reads the sites, applications and virtual directories of IIS's applicationHost.config.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        /// <summary>
        /// Reads %windir%\system32\inetsrv\config\applicationHost.config; without it there is no IIS to read.
        /// </summary>
        public ServerManager()
        {
            var file = Path.Combine(Environment.GetEnvironmentVariable("windir") ?? string.Empty, "system32", "inetsrv", "config", "applicationHost.config");
            if (!File.Exists(file))
                throw new FileNotFoundException("IIS configuration not found", file);

            var sites = XDocument.Load(file).Root?.Element("system.applicationHost")?.Element("sites");
            Sites = (sites?.Elements("site") ?? Enumerable.Empty<XElement>())
                .Select(site => new Site(
                    (string)site.Attribute("name"),
                    site.Elements("application").Select(app => new Application(
                        app.Elements("virtualDirectory").Select(vd => new VirtualDirectory((string)vd.Attribute("physicalPath"))).ToList())).ToList()))
                .ToList();
        }

        public IList<Site> Sites { get; }

        /// <summary>
        /// Dispose does nothing in this stub; the real ServerManager releases the configuration it
        /// holds.
        /// </summary>
        public void Dispose() { }
    }

    public class Site
    {
        internal Site(string name, IList<Application> applications)
        {
            Name = name;
            Applications = applications;
        }

        public string Name { get; }
        public IList<Application> Applications { get; }
    }

    public class Application
    {
        internal Application(IList<VirtualDirectory> virtualDirectories) { VirtualDirectories = virtualDirectories; }

        public IList<VirtualDirectory> VirtualDirectories { get; }
    }

    public class VirtualDirectory
    {
        internal VirtualDirectory(string physicalPath) { PhysicalPath = physicalPath; }

        public string PhysicalPath { get; }
    }
}
