namespace Zenlatro.SiteDeployer.Services
{
    public partial class ListService : SPWrapperBase
    {
    }
}
