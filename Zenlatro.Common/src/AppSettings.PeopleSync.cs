using System.Configuration;

namespace Zenlatro.Common
{
    public partial class AppSettings
    {
        /// <summary>
        /// Folder prefix under which the profile picture store keeps one folder per user; read from
        /// the application settings, empty (every folder) when unset.
        /// </summary>
        public static string PersonaProfilePicturePreFix => ConfigurationManager.AppSettings["PersonaProfilePicturePreFix"] ?? string.Empty;
    }
}
