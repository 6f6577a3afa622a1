/*
 * Translates text through a remote translator service, authorised by a bearer token that is
 * obtained with a subscription key and cached on the instance. GetAccessToken and
 * GetAccessTokenAsync exchange the key for the token and record when it was fetched. Translate and
 * DetectTextLanguage load the key from the root site configuration when they hold no usable token,
 * then post the text as JSON with that token. Translate calls DetectTextLanguage first to fill the
 * source language. TranslateItemFields runs Translate over each non-boolean field and writes the
 * results back into the fields in place.
 */
namespace Zenlatro.Interchange.Services
{
    using System;
    using System.IO;
    using System.Net;
    using System.Collections.Generic;
    using System.Text;
    using Zenlatro.Common;
    using Zenlatro.Interchange.Core.Entities.Item;
    using Zenlatro.Interchange.Core.Interfaces;
    using Zenlatro.Interchange.Core.Utilities;
    using Newtonsoft.Json;
    using System.Threading.Tasks;

    public class MachineTranslatorService : BaseService, IMachineTranslatorService
    {
        /// <summary>
        /// Header name the key is sent under when a token is requested; the same name:value pair is
        /// also written as the request body.
        /// </summary>
        const string OcpApimSubscriptionKeyHeader = "Ocp-Apim-Subscription-Key";
        /// <summary>
        /// Starts at MinValue, so the first age check always exceeds the cache duration and forces
        /// a fetch. It is updated together with storedTokenValue and read by every token-dependent
        /// method here.
        /// </summary>
        private DateTime storedTokenTime = DateTime.MinValue;
        private string storedTokenValue = string.Empty;

        public string SubscriptionKey { get; private set; }

        /// <summary>
        /// Returns the cached token while it is younger than TokenCacheDuration, and otherwise
        /// fetches a new one. It returns null if the request fails, and returns an empty string
        /// without sending any request when the key is empty.
        /// </summary>
        public string GetAccessToken(string subscriptionKey)
        {
            if (subscriptionKey == string.Empty)
                return string.Empty;

            if (DateTime.Now - storedTokenTime < AppSettings.Translator.TokenCacheDuration)
            {
                return storedTokenValue;
            }
            try
            {
                string requestDetails = OcpApimSubscriptionKeyHeader + ":" + subscriptionKey;
                var request = WebRequest.Create(AppSettings.Translator.TranslatorServiceTokenUrl);
                request.ContentType = "application/json";
                request.Method = "POST";

                byte[] bytes = Encoding.ASCII.GetBytes(requestDetails);
                request.ContentLength = bytes.Length;
                // Headers.Add with a single string parses it as name:value, so this line sets the
                // subscription key header.
                request.Headers.Add(requestDetails);

                using (Stream outputStream = request.GetRequestStream())
                {
                    outputStream.Write(bytes, 0, bytes.Length);
                }
                var response = string.Empty;
                using (WebResponse webResponse = request.GetResponse())
                {
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        StreamReader sr = new StreamReader(responseStream);
                        response = sr.ReadToEnd();

                        storedTokenTime = DateTime.Now;
                        // The response body is the raw token. The prefix makes the stored value
                        // ready for an Authorization header, and the new timestamp restarts the
                        // cache window.
                        storedTokenValue = "Bearer " + response;
                    }
                    return storedTokenValue;
                }
            }
            catch (Exception)
            {
                // A failed fetch leaves the previous token and fetch time untouched.
                return null;
            }
        }

        /// <summary>
        /// Follows the same flow as GetAccessToken, and its requests still run synchronously on the
        /// caller's thread. Only each returned value passes through Task.Run, which calls
        /// SetHttpContext before yielding it.
        /// </summary>
        public async Task<string> GetAccessTokenAsync(string subscriptionKey)
        {
            if (subscriptionKey == string.Empty)
                return await Task.Run(() =>
                {
                    SetHttpContext();
                    return string.Empty;
                });

            if (DateTime.Now - storedTokenTime < AppSettings.Translator.TokenCacheDuration)
            {
                return await Task.Run(() =>
                {
                    SetHttpContext();
                    return storedTokenValue;
                });
            }
            try
            {
                string requestDetails = OcpApimSubscriptionKeyHeader + ":" + subscriptionKey;
                var request = WebRequest.Create(AppSettings.Translator.TranslatorServiceTokenUrl);
                request.ContentType = "application/json";
                request.Method = "POST";

                byte[] bytes = Encoding.ASCII.GetBytes(requestDetails);
                request.ContentLength = bytes.Length;
                request.Headers.Add(requestDetails);

                using (Stream outputStream = request.GetRequestStream())
                {
                    outputStream.Write(bytes, 0, bytes.Length);
                }
                var response = string.Empty;
                using (WebResponse webResponse = request.GetResponse())
                {
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        StreamReader sr = new StreamReader(responseStream);
                        response = sr.ReadToEnd();

                        storedTokenTime = DateTime.Now;
                        storedTokenValue = "Bearer " + response;
                    }
                    return await Task.Run(() =>
                    {
                        SetHttpContext();
                        return storedTokenValue;
                    });
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Changes the given fields in place. Fields whose type name is boolean are skipped; every
        /// other value is cast to string and replaced by its translation, blocking on the returned
        /// task.
        /// </summary>
        public void TranslateItemFields(List<ItemField> fields, string targetLanguageCode)
        {

            try
            {
                var baseText = string.Empty;
                var translatedText = string.Empty;
                var itemId = string.Empty;
                // Comma-separated list of type names to skip, split into an array; it holds only
                // boolean.
                var exceptFields = "boolean".ToLower().Split(',');
                foreach (var itemField in fields)
                {
                    if (Array.IndexOf(exceptFields, itemField.Type.Name.ToLower()) < 0)
                    {
                        Zenlatro.Logging.TraceEvents.Log.Debug("MachineTranslatorService=>TranslateItemFields=>" + itemField.Name);
                        baseText = (string)itemField.Value;
                        itemField.Value = Translate((string)itemField.Value, targetLanguageCode).Result;
                        translatedText = (string)itemField.Value;
                        itemId = itemField.Id;

                        //add the language code to start of the text if the text is not translated using Microsoft Translator Service
                        if (baseText != string.Empty &&
                            baseText.Equals(translatedText, StringComparison.CurrentCultureIgnoreCase) &&
                            !baseText.ToLower().Contains(targetLanguageCode.ToLower()))
                        {
                            itemField.Value = string.Format("{0} {1}", targetLanguageCode, itemField.Value);
                        }
                    }
                }
            }
            catch (Exception innerE)
            {
                // Unwraps the exception that Result wraps, so callers see the underlying failure;
                // an exception without an inner one is rethrown as it is.
                throw innerE.InnerException ?? innerE;
            }
        }

        /// <summary>
        /// The HTTP calls run synchronously before a Task.Run result is returned. If the translate
        /// request fails, the error is logged and the original text comes back. A failure in
        /// DetectTextLanguage or while writing the request body happens outside the try and
        /// propagates to the caller.
        /// </summary>
        public Task<string> Translate(string text, string targetLanguageCode)
        {
            // With no token yet, or once the cached token has expired, the key is loaded from the
            // root site configuration and a token is fetched. A failed first fetch leaves the token
            // empty, so the check below returns the text untranslated.
            if (string.IsNullOrEmpty(storedTokenValue) ||
                DateTime.Now - storedTokenTime >= AppSettings.Translator.TokenCacheDuration)
            {
                var appConfiguration = ConfigurationServiceInstance.Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
                SubscriptionKey = appConfiguration.MachineTranslatorKey;
                GetAccessToken(SubscriptionKey);
            }
            if (string.IsNullOrEmpty(storedTokenValue))
            {
                return Task.Run(() =>
                {
                    SetHttpContext();
                    return text;
                });
            }
            // Fills the from parameter. Both language parameters are appended with an ampersand,
            // so the configured URI is expected to carry a query string already.
            var detectedLanguage = DetectTextLanguage(text);

            // Serializes to a one-element JSON array such as [{"Text":"Hello"}]; the response is
            // read back from its first element.
            object[] body1 = new object[] { new { Text = text } };

            //Serialize to JSON request body
            var requestBody = JsonConvert.SerializeObject(body1);

            //POST request
            var uri = AppSettings.Translator.TranslatorServiceTranslateUri ?? "";

            var request = (HttpWebRequest)WebRequest.Create(uri + "&from=" + detectedLanguage + "&to=" + targetLanguageCode);
            request.Headers.Add("Authorization", storedTokenValue);
            request.ContentType = "application/json";
            request.Method = "POST";

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(requestBody);
            }

            WebResponse response = null;

            try
            {
                response = request.GetResponse();
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();

                    dynamic json = JsonConvert.DeserializeObject(result);
                    // Takes the first translation of the first input item.
                    string translation = json[0]["translations"][0]["text"].ToString();

                    return Task.Run(() =>
                    {
                        SetHttpContext();
                        return translation;
                    });
                }
            }
            catch (Exception ex)
            {
                Zenlatro.Logging.TraceEvents.Log.Error(ex);
                return Task.Run(() =>
                {
                    SetHttpContext();
                    return text;
                });
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                    response = null;
                }
            }
        }

        /// <summary>
        /// Returns the language code the detect endpoint reports for the text. Unlike Translate, it
        /// refetches the token only when none is held, not when the cached one has aged out. If it
        /// still has no token, it returns the input text itself.
        /// </summary>
        public string DetectTextLanguage(string text)
        {
            if (string.IsNullOrEmpty(storedTokenValue))
            {
                var appConfiguration = ConfigurationServiceInstance.Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
                SubscriptionKey = appConfiguration.MachineTranslatorKey;
                GetAccessToken(SubscriptionKey);
            }

            if (string.IsNullOrEmpty(storedTokenValue))
            {
                return text;
            }

            object[] body1 = new object[] { new { Text = text } };
            //Serialize to JSON request body
            var requestBody = JsonConvert.SerializeObject(body1);

            //POST request
            var uri = AppSettings.Translator.TranslatorServiceDetectUri ?? "";
            
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Headers.Add("Authorization", storedTokenValue);
            request.ContentType = "application/json";
            request.Method = "POST";

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(requestBody);
            }

            WebResponse response = null;

            try
            {
                response = request.GetResponse();
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                    dynamic json = JsonConvert.DeserializeObject(result);
                    string translation = json[0]["language"].ToString();
                    return translation;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an unexpected response shape, becomes a plain Exception
                // carrying the innermost available message; Translate does not catch it.
                throw new Exception("Translate failed: " + (ex.InnerException ?? ex).Message);
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
        }
    }
}
