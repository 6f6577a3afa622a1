/*
 * Ordered containers of a page or page version, mapped into layout templates.
 */
using System.Collections.Generic;

namespace Zenlatro.SiteDeployer.Models
{
    public class PageDefinition
    {
        public List<Container> Containers { get; set; }
    }
}
