/*
 * None is 0 and so the default, while NotSet is a separate member with value 4.
 */
namespace Zenlatro.Interchange.Core.Enums
{
    /// <summary>
    /// Application deployment mode
    /// </summary>
    public enum AppDeploymentMode
    {
        None,
        Common,
        Central,
        Delivery,
        NotSet,
        CentralSite,
        Hybrid,
        Subsite
    }
}
