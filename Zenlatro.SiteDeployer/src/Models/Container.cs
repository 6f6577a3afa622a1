/*
 * Page container with an id, a layout key and its zones; ModelMapper translates the layout key.
 */
using System.Collections.Generic;

namespace Zenlatro.SiteDeployer.Models
{
    public class Container
    {
        public string id { get; set; }
        public string layoutid { get; set; }
        public List<Zone> zones { get; set; }
    }
}
