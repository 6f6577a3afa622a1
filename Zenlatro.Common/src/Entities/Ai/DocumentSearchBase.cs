/*
 * Plain data shapes carrying a list of document-search assets, each pointing at an item, a folder,
 * a site and a display name, with no logic of their own.
 */
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Ai
{
    public class DocumentSearchAsset
    {
        public DocumentSearchAssetUi Ui { get; set; }
        public string EntityId { get; set; }
        public DocumentSearchAssetItem Item { get; set; }
        public DocumentSearchAssetFolder Folder { get; set; }
        public string Type { get; set; }
        public string PipedSiteIdWebId { get; set; }
        public string SiteUrl { get; set; }
    }

    public class DocumentSearchAssetFolder
    {
        public string Id { get; set; }
    }

    public class DocumentSearchAssetItem
    {
        public string Id { get; set; }
        public string AkId { get; set; }
    }

    public class DocumentSearchAssetUi
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Assets is not initialized, so it is null until set.
    /// </summary>
    public class DocumentSearchBase
    {
        public List<DocumentSearchAsset> Assets { get; set; }
    }
}
