/*
 * Lists file names that belong only to the modern deployment, here a single file. A given name is
 * matched against them ignoring case under the current culture.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.SiteDeployer.Models.Helpers
{
    public static class ModernRules
    {
        private static readonly List<string> _modernSpecificFiles = new List<string> { "VirtualMasterPage.html" };
        public static bool IsFileModernSpecific(string fileName) => _modernSpecificFiles.Any(x => x.Equals(fileName, System.StringComparison.CurrentCultureIgnoreCase));
    }
}
