using System.Text;

namespace Zenlatro.Common
{
    /// <summary>
    /// Names shared by the people sync and the storage and functions that read its output. The
    /// values are keys of stored entities, queue entries and blobs, so changing one orphans what is
    /// already stored under it.
    /// </summary>
    public static partial class Constants
    {
        // Keys of the group metadata copied into membership entries
        public const string EntityId = "id";
        public const string EntityUpn = "upn";
        public const string EntityDirectoryAlias = "alias";
        // Key carrying the alias of a user whose persona changed
        public const string EntityAlias = "alias";

        // Job markers carried by each membership entry
        public const string SyncJobId = "SyncJobId";
        public const string SyncItemJobId = "SyncItemJobId";
        public const string SyncVersion = "SyncVersion";

        /// <summary>
        /// Blob, in the profile picture store, holding the picture sync bookmark.
        /// </summary>
        public const string SyncBookmarkAppName = "peoplesync-bookmark.json";
        public const string ProfilePictureContainerName = "profilepictures";
        /// <summary>
        /// Site id that stands for the user persona itself in a persona change request.
        /// </summary>
        public const string UserPersonaSite = "user";

        public static readonly Encoding SyncDefaultEncoding = new UTF8Encoding(false);

        public static class Functions
        {
            /// <summary>
            /// Entry of a user's persona results, keyed by site id.
            /// </summary>
            public const string _Personas = "_Personas";
        }
    }
}
