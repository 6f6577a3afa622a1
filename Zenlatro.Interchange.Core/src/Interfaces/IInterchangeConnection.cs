/*
 * Supplies a SharePoint CSOM ClientContext, the object through which client-side SharePoint
 * requests are made.
 */
using Microsoft.SharePoint.Client;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IInterchangeConnection
    {
        ClientContext GetClientContext();
    }
}
