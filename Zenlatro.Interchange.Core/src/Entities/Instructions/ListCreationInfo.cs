/*
 * Settings for creating a list: title, description, quick-launch option, list template, site
 * columns to add, and flags for hidden, versioning and content approval. SiteColumnList stays null
 * until set.
 */
using Zenlatro.Interchange.Core.Entities.Item;

namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using Zenlatro.Interchange.Core.Enums;
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class ListCreationInfo
    {
        public string Title { get; set; }
        public QuickLaunchOptions QuickLaunch { get; set; }
        public ListTemplateType ListTemplate { get; set; }
        public string Description { get; set; }
        public List<SiteColumnCreationInfo> SiteColumnList { get; set; }
        public bool Hidden { get; set; }
        public bool EnableVersioning { get; set; }
        public bool EnableContentApproval { get; set; }
    }
}
