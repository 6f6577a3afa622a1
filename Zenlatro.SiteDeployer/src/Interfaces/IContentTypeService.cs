using Zenlatro.Interchange.Core.Entities;

namespace Zenlatro.SiteDeployer.Interfaces
{
    /// <summary>
    /// The deployer's content type service: saves widget view, CSS and JS files into the asset
    /// library of the site.
    /// </summary>
    public interface IContentTypeService
    {
        void EnsureTemplatesFolder(TemplateListItem file);
        void SaveTemplateHtml(TemplateListItem model);
        string GetSiteURLForViews();
    }
}
