/*
 * Defines a persona by name, site id, path, query text, selected columns and a query Expression.
 */
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.PeopleSync.Core.Entities
{
    [Serializable]
    public class PersonaInfo
    {
        public string Name { get; set; }
        public string SiteId { get; set; }
        public string Path { get; set; }
        public string Query { get; set; }
        public string[] SelectedColumns { get; set; }
        public Expression Expression { get; set; }
    }
}
