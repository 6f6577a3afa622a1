/*
 * Carries five strings naming an object by partition key, object id, OData type, title and known
 * state. The constructor sets all five, and each property can still be changed afterwards.
 */
namespace Zenlatro.PeopleSync.Core.Entities
{
    [Serializable]
    public class ActionData
    {
        public ActionData(string partitionKey, string objectId, string odataType, string title, string knownState)
        {
            this.ODataType = odataType;
            this.ObjectId = objectId;
            this.PartitionKey = partitionKey;
            this.Title = title;
            this.KnownState = knownState;
        }

        public string ODataType { get; set; }

        public string ObjectId { get; set; }

        public string PartitionKey { get; set; }

        public string Title { get; set; }

        public string KnownState { get; set; }
    }
}
