namespace Zenlatro.Common.Entities.ActivityStreams
{
    /// <summary>
    /// Used to store results for <see cref="SavedActivityManager.GetFolders(string)"/> and <see cref="UserActivityManager.GetFolders(string, string)"/>
    /// </summary>
    public class FolderCount
    {
        /// <summary>
        /// You can request the "*" UAC Total using this constant
        /// </summary>
        public const string TotalFolder = "*";

        /// <summary>
        /// This is the normal UAC
        /// </summary>
        public string Folder { get; set; }

        /// <summary>
        /// This is the Folder Count
        /// </summary>
        public uint Total { get; set; }
    }
}
