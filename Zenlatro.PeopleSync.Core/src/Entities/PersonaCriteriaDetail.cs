/*
 * Describes one persona field for a tenant: its data type name, a value of any type, and a persona
 * count.
 */
namespace Zenlatro.PeopleSync.Core.Entities
{
    [Serializable]
    public class PersonaCriteriaDetail
    {
        public string TenantID { get; set; }
        public string PersonaField { get; set; }
        public string PersonaFieldDataType { get; set; }
        public object FieldValue { get; set; }
        public int PersonaCount { get; set; }
    }
}
