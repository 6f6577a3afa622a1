namespace Zenlatro.Interchange.Core.Entities
{
    //
	//	Entity
	//
    [System.Serializable()]
    public class MappingGroup
    {
        /// <summary>
        /// Groupname or Role name
        /// </summary>
        public string LoginName { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// SharePoint Group or User Id
        /// </summary>
        public int Id { get; set; }
    }
}
