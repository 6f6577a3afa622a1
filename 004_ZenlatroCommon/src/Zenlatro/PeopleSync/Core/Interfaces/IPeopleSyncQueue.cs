namespace Zenlatro.PeopleSync.Core.Interfaces
{
    /// <summary>
    /// Queue used by the people-sync process.
    /// </summary>
    public interface IPeopleSyncQueue
    {
        /// <summary>
        /// Returns the next message as a dynamic value.
        /// </summary>
        dynamic GetMessage();
        void AddMessage(string message);
        /// <summary>
        /// Deletes a message previously returned by GetMessage.
        /// </summary>
        void DeleteMessage(dynamic message);
        /// <summary>
        /// Removes objects whose names start with the given prefix.
        /// </summary>
        void RemoveObjects(string startsWith);
    }
}
