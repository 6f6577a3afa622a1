namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Entities for people sync that compute their own table keys. Set the entity's properties
    /// before calling the Assign methods, since the keys are built from them.
    /// </summary>
    public interface IPeopleSyncEntity
    {
        /// <summary>
        /// Assigns a generated value to the RowKey of this entity, based on its current properties.
        /// </summary>
        void AssignRowKey();

        /// <summary>
        /// Assigns a generated value to the PartitionKey of this entity, based on its current properties.
        /// </summary>
        void AssignPartitionKey();
    }
}
