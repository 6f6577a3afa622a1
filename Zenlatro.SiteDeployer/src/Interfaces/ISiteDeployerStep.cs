using Zenlatro.SiteDeployer.Common;

namespace Zenlatro.SiteDeployer.Interfaces
{
    /// <summary>
    /// One deploy step: the runner finds it by StepName, hands it the deployment properties and
    /// calls Execute.
    /// </summary>
    public interface ISiteDeployerStep
    {
        string StepName { get; }
        SiteDeployerProperties Properties { get; set; }
        void Execute();
    }
}
