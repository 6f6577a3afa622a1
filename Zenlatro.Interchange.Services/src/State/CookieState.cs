/*
 * Reads and writes key/value pairs in one named cookie of the current HTTP request. In secure mode
 * all the keys live as one JSON dictionary, encrypted through AppManager.CryptoService and stored
 * as the cookie's single value; otherwise each key is a plain cookie subkey. Writes go to the
 * response and, when the browser sent the cookie, to the request collection too, so later reads in
 * the same request see them. The language getters prefer a non-empty query string value, which
 * they also save in the cookie, and otherwise read the cookie. Every cookie written gets its
 * HttpOnly, Secure and expiry from SetHttpOnlyAndSecure.
 */
using Zenlatro.Common;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Web;

namespace Zenlatro.Interchange.Services.State
{
    public class CookieState : ICookie
    {
        private readonly string _cookieName;
        /// <summary>
        /// Every read and write below branches on this flag, choosing between one encrypted JSON
        /// value and plain subkeys.
        /// </summary>
        private readonly bool _secure;
        private readonly bool _sessionCookie;

        public CookieState(string cookieName, bool secure, bool sessionCookie)
        {
            _cookieName = cookieName;
            _secure = secure;
            _sessionCookie = sessionCookie;
        }

        /// <summary>
        /// With createIfNotExists true a missing cookie is created with defaults and added to the
        /// response, so even a read can set a cookie.
        /// </summary>
        public object GetHttpCookie(bool createIfNotExists = true)
        {
            return Get(createIfNotExists);
            
        }

        /// <summary>
        /// The cookie as set on the current response, null when this request set none.
        /// </summary>
        public object GetHttpResponseCookie()
        {
            var response = HttpContext.Current?.Response;
            return response != null && response.Cookies.AllKeys.Contains(_cookieName) ? response.Cookies[_cookieName] : null;
        }

        /// <summary>
        /// Returns object value given a key.
        /// </summary>
        /// <param name="keyName"></param>
        /// <returns></returns>
        public string GetValue(string keyName, bool checkResponse = false)
        {
            if (HttpContext.Current == null)
            {
                return null;
            }

            // With checkResponse, a value already set on the response in this request wins.
            var cookie = (checkResponse ? GetHttpResponseCookie() as HttpCookie : null) ?? Get();
            // Get() here can create and add the cookie when the request has none. In secure mode
            // the value is decrypted and parsed as a JSON dictionary, and a missing key or a null
            // parse gives null; a cookie without a single value is read by subkey instead.
            if (_secure)
            {
                var value = cookie.Value;
                if (value == null) return cookie[keyName];

                var decryptedValue = Decrypt(value);

                var cookieKeyValues = Serializer.JsonDeserialize<Dictionary<string, string>>(decryptedValue);
                return cookieKeyValues != null && cookieKeyValues.TryGetValue(keyName, out var keyValue) ? keyValue : null;
            }
            // Plain cookies keep each key as its own subkey, read by name.
            return cookie[keyName];

        }

        /// <summary>
        /// Creates a cookie and add a key value pair.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="cookieValue"></param>
        public void SetValue(string keyName, string cookieValue)
        {
            if (HttpContext.Current == null) return;

            bool exists = true;
            var cookie = HttpContext.Current.Request.Cookies[_cookieName];
            if (cookie == null)
            {
                exists = false;
                // CreateIfNotExists seeds the new cookie with defaults and has already put it on
                // the response.
                cookie = CreateIfNotExists();
            }

            if (_secure)
            {
                // In secure mode the keys stored earlier in this cookie are kept beside this one.
                var cookieData = (string.IsNullOrEmpty(cookie.Value) ? null : Serializer.JsonDeserialize<Dictionary<string, string>>(Decrypt(cookie.Value))) ?? new Dictionary<string, string>();
                // Example: a stored {languageid: 3} plus SetValue("languagecode", "fr-FR") is
                // encrypted again as {languageid: 3, languagecode: fr-FR}.
                cookieData[keyName] = cookieValue;
                cookie.Value = SecureCookieValue(cookieData);
            }
            else
            {
                // A plain write changes only this subkey; the others stay as they are.
                cookie.Values[keyName] = cookieValue;
            }
            // Each write renews the expiry, so the cookie lasts for the configured time after the
            // last write.
            SetHttpOnlyAndSecure(cookie);

            // Setting the cookie on the request as well lets a later GetValue in the same request
            // read the new value.
            if (exists)
            {
                HttpContext.Current.Response.Cookies.Set(cookie);
                HttpContext.Current.Request.Cookies.Set(cookie);
            }
            else
                HttpContext.Current.Response.Cookies.Add(cookie);


        }

        /// <summary>
        /// Creates a cookie and add a key value pair.
        /// </summary>
        /// <param name="cookieKeyValues"></param>
        public void SetValue(Dictionary<string, string> cookieKeyValues)
        {
            if (HttpContext.Current == null) return;

            bool exists = true;
            var cookie = HttpContext.Current.Request.Cookies[_cookieName];
            if (cookie == null)
            {
                exists = false;
                cookie = CreateIfNotExists();
            }

            if (_secure)
            {
                // The encrypted value is replaced outright by these keys, not merged with keys
                // already stored.
                cookie.Value = SecureCookieValue(cookieKeyValues);
            }
            else
            {
                // In plain mode keys are set one by one and other subkeys survive, unlike the
                // secure branch above.
                foreach (var key in cookieKeyValues.Keys)
                {
                    cookie.Values[key] = cookieKeyValues[key];
                }
            }
            SetHttpOnlyAndSecure(cookie);

            if (exists)
            {
                HttpContext.Current.Response.Cookies.Set(cookie);
                HttpContext.Current.Request.Cookies.Set(cookie);
            }
            else
                HttpContext.Current.Response.Cookies.Add(cookie);
        }

        public void Delete()
        {
            if (HttpContext.Current == null) return;

            var cookie = HttpContext.Current.Request.Cookies[_cookieName];
            // cookie will be null if user has disabled cookies
            if (cookie == null) return;
            // Path and a past expiry must be set for the browser to drop the cookie; the expiry
            // is set after SetHttpOnlyAndSecure, which sets a future one.
            cookie.Path = "/";
            SetHttpOnlyAndSecure(cookie);
            cookie.Expires = DateTime.Now.AddYears(-1);
            HttpContext.Current.Response.SetCookie(cookie);
        }

        public int GetLanguageId()
        {
            return GetLanguageId("languageid");
        }

        public int GetDefaultLanguageId()
        {
            return GetLanguageId("defaultlanguageid");
        }

        public string GetLanguageDirection()
        {
            return GetLanguageDirection("languagedirection");
        }

        public string GetLanguageCode()
        {
            return GetLanguageCode("languagecode");
        }

        /// <summary>
        /// These keys come from AppSettings.OAuth and are read under the same secure or plain rules
        /// as any other key.
        /// </summary>
        public string GetAkToken()
        {
            return GetValue(AppSettings.OAuth.SessionId);
        }

        public string GetAkUniqueId()
        {
            return GetValue(AppSettings.OAuth.UserId);
        }

        public bool IsAuthorized()
        {
            // Only the exact lowercase string true counts; True, a missing key or no current
            // context gives false.
            var value = GetValue(AppSettings.OAuth.Authorized);
            return value == "true";
        }


        #region private
        /// <summary>
        /// Returns the request's cookie when there is one. A new cookie starts with Path "/" and,
        /// in plain mode, default language subkeys (ids 0, code en-US), and it is added to the
        /// response before being returned. With no current context the result is null.
        /// </summary>
        private HttpCookie CreateIfNotExists()
        {
            if (HttpContext.Current == null) return null;

            var cookie = HttpContext.Current.Request.Cookies[_cookieName];
            if (cookie != null)
            {
                return cookie;
            }

            cookie = new HttpCookie(_cookieName) {Path = "/"};
            SetHttpOnlyAndSecure(cookie);

            if (_secure)
            {
                cookie.Value = "";
            }
            else
            {
                cookie.Values["languageid"] = "0";
                cookie.Values["defaultlanguageid"] = "0";
                cookie.Values["languagecode"] = "en-US";
            }

            HttpContext.Current.Response.Cookies.Add(cookie);

            return cookie;
        }

        /// <summary>
        /// HttpOnly and Secure both follow one setting. Expiry is DwpCookieDuration minutes from
        /// now when that is positive, else one day: 30 gives now plus 30 minutes, and 0 gives now
        /// plus one day.
        /// </summary>
        private void SetHttpOnlyAndSecure(HttpCookie cookie)
        {
            cookie.HttpOnly = AppSettings.CookieHttpOnlySecureEnabled;
            cookie.Secure   = AppSettings.CookieHttpOnlySecureEnabled;
            cookie.Expires  = (AppSettings.DwpCookieDuration > 0) ? DateTime.Now.AddMinutes(AppSettings.DwpCookieDuration) : DateTime.Now.AddDays(1);
        }

        /// <summary>
        /// Without createIfNotExists a missing cookie gives null. A null context throws here, which
        /// is why GetValue checks for it before calling.
        /// </summary>
        private HttpCookie Get(bool createIfNotExists = true)
        {
            if (createIfNotExists)
            {
                return HttpContext.Current.Request.Cookies[_cookieName] ?? CreateIfNotExists();
            }
            return HttpContext.Current.Request.Cookies[_cookieName];
        }

        private string SecureCookieValue(Dictionary<string, string> cookieKeyValues)
        {
            // create an expando object and add each key value to it.
            var exo = new ExpandoObject() as IDictionary<string, Object>;
            foreach (var key in cookieKeyValues.Keys)
            {
                exo.Add(key, cookieKeyValues[key]);
            }

            // The keys are copied into an ExpandoObject, serialized to JSON and encrypted;
            // GetValue and SetValue read the result back as a Dictionary<string, string>.
            return Encrypt(Serializer.JsonSerialize((ExpandoObject)exo));
        }

        /// <summary>
        /// Example: ?languageid=3 returns 3 and stores "3" in the cookie; ?languageid= with an
        /// empty value, or no parameter at all, returns the cookie value, and 0 when that is empty.
        /// A non-numeric value makes Convert.ToInt32 throw.
        /// </summary>
        private int GetLanguageId(string key)
        {
            int languageId = 0;

            
            if (HttpContext.Current.Request.QueryString[key] != null)
            {
                if (HttpContext.Current.Request.QueryString[key] != "")
                {
                    languageId = Convert.ToInt32(HttpContext.Current.Request.QueryString[key]);
                    SetValue(key, languageId.ToString());
                }
                else
                {
                    var value = GetValue(key);
                    if (!string.IsNullOrEmpty(value))
                    {
                        languageId = Convert.ToInt32(value);
                    }
                }
            }
            else
            {
                var value = GetValue(key);
                if (!string.IsNullOrEmpty(value))
                {
                    languageId = Convert.ToInt32(value);
                }
            }

            return languageId;
        }

        /// <summary>
        /// Follows the same order as GetLanguageId without conversion: a non-empty query value is
        /// returned and saved, otherwise the cookie value, which may be null.
        /// </summary>
        private string GetLanguageCode(string key)
        {

            string code;
            if (HttpContext.Current.Request.QueryString[key] != null)
            {
                if (HttpContext.Current.Request.QueryString[key] != "")
                {
                    code = HttpContext.Current.Request.QueryString[key];
                    SetValue(key, code);
                }
                else
                {
                    code = GetValue(key);
                }
            }
            else
            {
                code = GetValue(key);
            }

            return code;
        }

        private string GetLanguageDirection(string key)
        {

            string direction;
            // With no current context the null-conditional check is false, and GetValue then
            // returns null.
            if (HttpContext.Current?.Request.QueryString[key] != null)
            {
                if (HttpContext.Current.Request.QueryString[key] != "")
                {
                    direction = HttpContext.Current.Request.QueryString[key];
                    SetValue(key, direction);
                }
                else
                {
                    direction = GetValue(key);
                }
            }
            else
            {
                direction = GetValue(key);
            }

            return direction;
        }

        /// <summary>
        /// Encrypts the cookie value when the cookie is secure.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private string Encrypt(string text)
        {
            // Empty input gives empty output without calling the crypto service, and a cookie that
            // is not secure gets its text back unchanged.
            if (string.IsNullOrEmpty(text)) return "";
            return _secure ? AppManager.CryptoService.Encrypt(text, AppSettings.UnSecuredSecretKey) : text;
        }

        private string Decrypt(string cipher)
        {
            // Uses the same key setting as Encrypt, so a value only decrypts with the
            // UnSecuredSecretKey it was encrypted with.
            if (string.IsNullOrEmpty(cipher)) return "";
            return _secure ? AppManager.CryptoService.Decrypt(cipher, AppSettings.UnSecuredSecretKey) : cipher;

        }
        #endregion
    }
}
