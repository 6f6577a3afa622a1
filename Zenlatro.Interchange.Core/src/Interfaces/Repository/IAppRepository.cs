/*
 * Declares synchronous access to app configurations: listing by criteria, reading and saving a
 * per-user ordering of ids, and fetching template fields by list name or by type name.
 */
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;

namespace Zenlatro.Interchange.Core.Interfaces.Repository
{
    public interface IAppRepository : IBaseService
    {
        List<AppConfiguration> GetList(Criteria criteria);
        List<string> GetAppOrder(string userId);
        void SavePositions(string userId, List<string> idList);
        List<TemplateField> GetFields(string listName, string siteId = "", string appType = "author");
        List<TemplateField> GetTypeFields(string typeName, string appType);
    }
}
