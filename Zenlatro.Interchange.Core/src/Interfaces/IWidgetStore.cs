using System.Collections.Generic;
using Zenlatro.Interchange.Core.Entities.WidgetStore;
using Zenlatro.Common.Utilities;

namespace Zenlatro.Interchange.Core.Interfaces
{
    /// <summary>
    /// The widget store; the services assembly implements it.
    /// </summary>
    public interface IWidgetStore
    {
        List<StoreWidget> GetWidgetStoreList();

        /// <summary>
        /// The parameter is named path but carries a whole StoreWidget.
        /// </summary>
        byte[] GetWidgetExportFile(StoreWidget path);
    }
}
