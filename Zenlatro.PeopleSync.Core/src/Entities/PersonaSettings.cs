/*
 * Stores a persona name with three timestamps: last modified, data generated, and user data
 * modified.
 */
namespace Zenlatro.PeopleSync.Core.Entities
{
    [Serializable]
    public class PersonaSettings
    {
        public string PersonaName { get; set; }
        public DateTime PersonaLastModified { get; set; }
        public DateTime PersonaDataGenerated { get; set; }
        public DateTime UserDataModified { get; set; }
    }
}
