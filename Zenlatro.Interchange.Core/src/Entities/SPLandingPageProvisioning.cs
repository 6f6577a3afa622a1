/*
 * Serializable pair of a default site id and a login name, gathered in LandingConfigurations,
 * whose list starts empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities
{

    [Serializable]
    public class LandingConfiguration
    {
        public string DefaultSiteId { get; set; }
        public string LoginName { get; set; }
    }
    [Serializable]
    public class LandingConfigurations
    {
        public List<LandingConfiguration> Configurations = new List<LandingConfiguration>();
    }
}
