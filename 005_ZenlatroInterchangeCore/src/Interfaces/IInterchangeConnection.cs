using Microsoft.SharePoint.Client;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IInterchangeConnection
    {
        object GetClientContext();
    }
}
