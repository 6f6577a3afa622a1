/*
 * Describes a content app: its title, list name and id, admin group, SharePoint URL, layout, user
 * settings fields, navigation items and the service it uses.
 */
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IContentApp
    {
        List<CustomSettingsField> UserSettings { get; set; }
        /// <summary>
        /// Only a getter is declared, so callers cannot replace the list.
        /// </summary>
        List<CustomNavigationItem> Navigation { get; }
        IContentAppService Service { get; set; }
        string Title { get; set; }
        string ListName { get; set; }
        string AdminGroup { get; set; }
        string SharepointURL { get; set; }
        string ListId { get; set; }
        string Layout { get; set; }
    }
}
