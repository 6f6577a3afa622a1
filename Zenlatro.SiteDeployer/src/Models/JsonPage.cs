/*
 * Input page model. ModelMapper copies its fields into a Page, joins Personas with semicolons, and
 * uses PageDefinition only when PageVersions is null or empty.
 */
using System;
using System.Collections.Generic;

namespace Zenlatro.SiteDeployer.Models
{
    public class JsonPage
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Type { get; set; }
        public string List { get; set; }
        public string AdditionalSelectColumns { get; set; }
        public string Url { get; set; }
        public List<string> Personas { get; set; }
        public PageDefinition PageDefinition { get; set; }
        public bool IsLegacyMode { get; set; }

        public List<PageVersion> PageVersions { get; set; }

    }
}
