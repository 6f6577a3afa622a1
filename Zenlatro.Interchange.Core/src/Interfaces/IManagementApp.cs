/*
 * Describes a management app through string metadata such as title, admin group, layout, id, icon
 * and redirect URL, and a subsite flag. AppDeploymentMode has no setter, so each implementer
 * supplies it.
 */
using Zenlatro.Interchange.Core.Enums;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IManagementApp
    {
        string Title { get; set; }
        string AdminGroup { get; set; }
        string Layout { get; set; }
        string Id { get; set; }
        string Icon { get; set; }
        string AppRedirectUrl { get; set; }
        bool EnabledOnSubsites { get; set; }
        AppDeploymentMode ManagementAppDeploymentMode { get; }
    }
}
