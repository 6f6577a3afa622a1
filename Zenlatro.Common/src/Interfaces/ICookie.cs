namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Cookie service
    /// </summary>
    public interface ICookie
    {
        /// <summary>
        /// Get http context cookie
        /// </summary>
        /// <param name="createIfNotExists"></param>
        /// <returns></returns>
        object GetHttpCookie(bool createIfNotExists = true);

        /// <summary>
        /// Get http response cookie
        /// </summary>
        /// <returns></returns>
        object GetHttpResponseCookie();

        /// <summary>
        /// Get value from cookie
        /// </summary>
        /// <param name="keyName"></param>
        string GetValue(string keyName, bool checkResponse = false);

        /// <summary>
        /// Set value to cookie
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="cookieValue"></param>
        void SetValue(string keyName, string cookieValue);

        /// <summary>
        /// Set values to cookie
        /// </summary>
        /// <param name="cookieKeyValues"></param>
        void SetValue(System.Collections.Generic.Dictionary<string, string> cookieKeyValues);

        /// <summary>
        ///Delete cookie
        /// </summary>
        void Delete();

        /// <summary>
        ///Get Language Id
        /// </summary>
        /// <returns></returns>
        int GetLanguageId();

        /// <summary>
        ///Get Language Code
        /// </summary>
        /// <returns></returns>
        string GetLanguageCode();

        /// <summary>
        /// Get Zenlatro default language
        /// </summary>
        /// <returns></returns>
        int GetDefaultLanguageId();

        /// <summary>
        ///Get Ak token
        /// </summary>
        /// <returns></returns>
        string GetAkToken();

        /// <summary>
        ///Get Ak Unique Id
        /// </summary>
        /// <returns></returns>
        string GetAkUniqueId();

        /// <summary>
        /// Check user is logged in or not
        /// </summary>
        /// <returns></returns>
        bool IsAuthorized();

        /// <summary>
        /// Get language direction
        /// </summary>
        /// <returns></returns>
        string GetLanguageDirection();
    }
}
