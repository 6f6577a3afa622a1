using Zenlatro.Interchange.Core.Entities;

namespace Zenlatro.Interchange.Core.Interfaces
{
    /// <summary>
    /// State shared by every service: the application context, the SharePoint access token and the
    /// current site URL.
    /// </summary>
    public interface IBaseService
    {
        /// <summary>
        /// Context the service works against; RefreshContext reloads it.
        /// </summary>
        ApplicationContext Context { get; set; }
        /// <summary>
        /// SharePoint access token used for calls made by this service.
        /// </summary>
        string SpAccessToken { get; set; }
        /// <summary>
        /// URL of the SharePoint site the service currently targets.
        /// </summary>
        string SpCurrentSiteUrl { get; set; }
        /// <summary>
        /// Exchange services under normal circumstances will update a cookie
        /// with the current value of the exchange API token, on completion of 
        /// the service action. Some service actions should not change the cookies
        /// and should set this property to true;
        /// </summary>
        bool DoNotUpdateCookies { get; set; }
        /// <summary>
        /// Reloads Context, for example after the token or site URL has changed.
        /// </summary>
        void RefreshContext();
    }
}
