using System.Collections.Generic;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common
{
    /// <summary>
    /// Central Holder for All Interfaces
    /// </summary>
    public class AppManager
    {
        /// <summary>
        /// Gets Session State
        /// </summary>
        public static ISessionState SessionState { get; set; }
        /// <summary>
        /// Gets Application State
        /// </summary>
        public static IApplicationState ApplicationState { get; set; }
        /// <summary>
        /// Gets Cookie Interface
        /// </summary>
        public static ICookie Cookie { get; set; }
        /// <summary>
        /// Second cookie slot beside Cookie, assigned independently and null until set.
        /// </summary>
        public static ICookie DwpCookie { get; set; }
        /// <summary>
        /// Gets File Service Interface
        /// </summary>
        public static IFileService FileService { get; set; }
        /// <summary>
        /// Gets Caching Service
        /// </summary>
        public static ICachingService Caching { get; set; }
        /// <summary>
        /// Gets Dual Caching Service
        /// </summary>
        public static IDualCachingService DualCaching { get; set; }
        /// <summary>
        /// Gets Zenlatro Application Settings
        /// </summary>
        public static IDssConfig DssConfig { get; set; }
        /// <summary>
        /// Gets Crypto Service
        /// </summary>
        public static ICryptoService CryptoService { get; set; }
        /// <summary>
        /// Gets Html Utility Functionality
        /// </summary>
        public static IHttpUtility HttpUtility { get; set; }
        /// <summary>
        /// Gets Web.config appSettings section
        /// </summary>
        public static IAppSettingsConfigSection AppSettingsConfigSection { get; set; }

        /// <summary>
        /// Separate caching service slot from Caching; nothing here ties the two together, so each
        /// must be assigned on its own.
        /// </summary>
        public static ICachingService InProcStore { get; set; }

        /// <summary>
        /// Static and settable, so every caller shares one dictionary, and it stays null until
        /// something assigns it.
        /// </summary>
        public static Dictionary<string, object> TrackedCalls { get; set; }

        /// <summary>
        /// True only when provider-hosted apps are not disabled and OAuth mode is on; both checks
        /// run on every read, so the result follows the current settings.
        /// </summary>
        public static bool IsHeadlessMode
        {
            get { return !AppSettings.IsProviderHostedAppDisabled() && AppSettings.OAuthMode(null); }
        }

    }
}
