/*
 * Machine-translates the quoted string values of JavaScript resource files into every language
 * folder found beside them, using a token-authenticated translation web service. TranslateFiles
 * pairs each .js file in the Translate folder under SiteDefinitions/AssetDirectory with each
 * subdirectory of that folder, whose name is taken as the target language code. TranslateFile
 * rewrites the file line by line and sends each quoted value to Translate. Translate gets a bearer
 * token through GetAccessToken from SubscriptionKey and caches it in storedTokenValue and
 * storedTokenTime for five minutes, and TranslateFile clears that cache before each file. Failed
 * translations keep the text, sometimes marked, so the run goes on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using Zenlatro.Logging;
using Zenlatro.SiteDeployer;
namespace Zenlatro.SiteDeployer.Services
{
    /// <summary>
    /// Builds its folder paths from EnvironmentPath inherited from SPWrapperBase; AssetDirectory
    /// must be set before TranslateFiles, GetFiles or GetLanguagePaths is called, and
    /// SubscriptionKey before any translation is requested.
    /// </summary>
    public class MachineTranslatorService : SPWrapperBase
    {
        private const string _siteDefinitionsDirectory = "SiteDefinitions";
        private const string _pageContentDirectory = "Translate";
        private const string OcpApimSubscriptionKeyHeader = "Ocp-Apim-Subscription-Key";
        public string AssetDirectory { get; set; }
        public string SubscriptionKey { get; set; }
        /// <summary>
        /// Cached "Bearer ..." header value and the time it was fetched; read and written by
        /// GetAccessToken, GetAccessTokenAsync and Translate, and reset by TranslateFile.
        /// DateTime.MinValue makes the cache count as expired.
        /// </summary>
        string storedTokenValue = string.Empty;
        DateTime storedTokenTime = DateTime.MinValue;
        /// <summary>
        /// App settings override both service addresses; the translate default already carries a
        /// query string, which Translate relies on when it appends further parameters with "&amp;".
        /// </summary>
        public string TranslatorServiceTokenUrl = ConfigurationManager.AppSettings["zenlatro:TranslatorServiceTokenUrl"] ?? "https://api.cognitive.microsoft.com/sts/v1.0/issueToken";
        public string TranslatorServiceTranslateUri = ConfigurationManager.AppSettings["zenlatro:TranslatorServiceTranslateUri"] ?? "https://api.cognitive.microsofttranslator.com/translate?api-version=3.0&textType=html";
        public static readonly int TranslatorTokenCacheDuration = 300; //5mins = 300secs
        public static TimeSpan TokenCacheDuration { get { return new TimeSpan(0, 0, TranslatorTokenCacheDuration); } }
        /// <summary>
        /// Runs every language against every file, so 3 language folders and 4 files give 12
        /// TranslateFile calls. Any exception is written to the console and ends the whole run,
        /// including the remaining pairs.
        /// </summary>
        public void TranslateFiles()
        {
            try
            {
                var foundFiles = GetFiles();
                var foundlanguages = GetLanguagePaths();
                foreach (var language in foundlanguages)
                {
                    foreach (var file in foundFiles)
                    {
                        string targetLanguage = Path.GetFileName(language);
                        TranslateFile(file, targetLanguage);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
        /// <summary>
        /// Only .js files directly in the Translate folder are picked up; files inside the language
        /// subfolders are not searched.
        /// </summary>
        public string[] GetFiles()
        {
            string fullDirectory = Path.Combine(EnvironmentPath, _siteDefinitionsDirectory, this.AssetDirectory, _pageContentDirectory);
            return Directory.GetFiles(fullDirectory, "*.js", SearchOption.TopDirectoryOnly);
        }
        /// <summary>
        /// Each immediate subdirectory is one target language; its folder name is used unchanged as
        /// the "to" code.
        /// </summary>
        public string[] GetLanguagePaths()
        {
            string fullDirectory = Path.Combine(EnvironmentPath, _siteDefinitionsDirectory, this.AssetDirectory, _pageContentDirectory);
            return Directory.GetDirectories(fullDirectory, "*", SearchOption.TopDirectoryOnly);
        }
        private void TranslateFile(string file, string language)
        {
            // Clearing the cache forces Translate to request a fresh token on the first value of
            // every file.
            storedTokenTime = DateTime.MinValue;
            storedTokenValue = string.Empty;
            var translationTargetLanguage = language;


            var result = "";

            var originalfile = file;
            var sourceFileName = Path.GetFileName(file);

            var directory = Path.GetDirectoryName(file);
            // The output name swaps "en-us" for the language, so "strings.en-us.js" with "fr"
            // becomes "fr/strings.fr.js"; a name without "en-us" keeps its name in the subfolder.
            var targetFileName = sourceFileName.Replace("en-us", language);
            var fullTargetFile = Path.Combine(directory, language, targetFileName);

            // Existing outputs are never overwritten, so a rerun only produces the missing
            // language files.
            if (System.IO.File.Exists(fullTargetFile))
            {
                Console.WriteLine("File exists; skipping translation: " + fullTargetFile);
                return;
            }

            Console.WriteLine("Translation start: " + file + "=> " + language);
            using (StreamReader reader = new StreamReader(originalfile))
            {
                string line;
                StringBuilder sb = new StringBuilder();

                //Continue to read until you reach end of file
                while ((line = reader.ReadLine()) != null)
                {
                    var translate = true;
                    // Splitting on every ":" and rejoining all but the first piece keeps colons
                    // inside the value. For title: "Hello: world", the key is "title" and the
                    // joined value is  "Hello: world", with the quotes at indexes 1 and 14.
                    string[] parts = line.Split(':');
                    if (parts.Length > 1) //look for first ":"
                    {
                        IEnumerable<string> key = parts.Take(1);
                        IEnumerable<string> value = parts.Skip(1).Take(parts.Length - 1);
                        var valueJoined = string.Join(":", value);


                        var firstQuote = valueJoined.IndexOf("\"");
                        var lastQuote = valueJoined.LastIndexOf("\"");

                        // Lines without a colon, or without two distinct quotes after it, are
                        // copied unchanged through the translate flag below.
                        if (firstQuote > -1 && lastQuote > -1 && firstQuote != lastQuote)
                        {
                            translate = false;
                            // Takes the text between the outermost quotes; in the example above
                            // Substring(2, 12) yields Hello: world.
                            var textToTranslate = valueJoined.Substring(firstQuote + 1, (lastQuote - firstQuote) - 1);

                            // Escaped quotes are unescaped before sending and re-escaped on write,
                            // so the output line stays a valid JavaScript string.
                            textToTranslate = textToTranslate.Replace("\\\"", "\"");

                            try
                            {
                                textToTranslate = Translate(textToTranslate, translationTargetLanguage);
                            }
                            catch
                            {
                                // Only exceptions thrown out of Translate land here, such as a
                                // missing SubscriptionKey or a failure while writing the request.
                                // The line is still written with the marker and the logged key so
                                // it can be found later.
                                textToTranslate += "--ERROR";
                                Console.WriteLine("ERROR: " + string.Join(":", key));
                            }
                            // Rebuilds the line from the original key and the value with just the
                            // quoted span replaced; text outside the quotes, such as a trailing
                            // comma, is kept.
                            sb.AppendLine(parts[0] + ":" + ReplaceAt(valueJoined, firstQuote + 1, (lastQuote - firstQuote) - 1, textToTranslate.Replace("\"", "\\\"")));
                        }


                    }
                    if (translate)
                    {
                        sb.AppendLine(line);
                    }
                }

                // The file is written only after every line is processed, so a failure while
                // reading leaves no partial output.
                result = sb.ToString();
            }
            Console.WriteLine("Translation end: " + fullTargetFile);
            System.IO.File.WriteAllText(fullTargetFile, result);

        }

        public string GetAccessToken(string subscriptionKey)
        {
            // An empty key returns empty at once. The cache is reused while less than
            // TokenCacheDuration has passed since storedTokenTime, which stays at MinValue until
            // the first successful fetch.
            if (subscriptionKey == string.Empty) return string.Empty;

            // The cached access token value is still valid
            if (DateTime.Now - storedTokenTime < TokenCacheDuration)
            {
                return storedTokenValue;
            }

            try
            {
                string requestDetails = OcpApimSubscriptionKeyHeader + ":" + subscriptionKey;
                WebRequest WebReq = WebRequest.Create(TranslatorServiceTokenUrl);

                WebReq.ContentType = "application/json";
                WebReq.Method = "POST";
                byte[] bytes = Encoding.ASCII.GetBytes(requestDetails);
                WebReq.ContentLength = bytes.Length;
                WebReq.Headers.Add(requestDetails);


                using (Stream outputStream = WebReq.GetRequestStream())
                {
                    outputStream.Write(bytes, 0, bytes.Length);
                }

                using (WebResponse webResponse = WebReq.GetResponse())
                {
                    using (Stream webStream = webResponse.GetResponseStream())
                    {
                        StreamReader responseReader = new StreamReader(webStream);

                        var response = responseReader.ReadToEnd();

                        // The response body is the raw token; prefixing "Bearer " makes it ready
                        // for the Authorization header.
                        storedTokenTime = DateTime.Now;
                        storedTokenValue = "Bearer " + response;
                    }
                    return storedTokenValue;
                }
            }
            catch (Exception ex)
            {
                // Do not throw, so that an exhausted subscription key does not block the run.
                Console.WriteLine("GetAccessToken: ERROR:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Issues the same token request through the same synchronous WebRequest calls and wraps
        /// its results in Task.Run; unlike GetAccessToken it returns null on failure without
        /// logging.
        /// </summary>
        public async Task<string> GetAccessTokenAsync(string subscriptionKey)
        {
            if (subscriptionKey == string.Empty) return await Task.Run(() => string.Empty);

            // The cached access token value is still valid
            if (DateTime.Now - storedTokenTime < TokenCacheDuration)
            {
                return await Task.Run(() => storedTokenValue);
            }
            try
            {
                string requestDetails = OcpApimSubscriptionKeyHeader + ":" + subscriptionKey;
                WebRequest WebReq = WebRequest.Create(TranslatorServiceTokenUrl);

                WebReq.ContentType = "application/json";
                WebReq.Method = "POST";
                byte[] bytes = Encoding.ASCII.GetBytes(requestDetails);
                WebReq.ContentLength = bytes.Length;
                WebReq.Headers.Add(requestDetails);

                using (Stream outputStream = WebReq.GetRequestStream())
                {
                    outputStream.Write(bytes, 0, bytes.Length);
                }
                string response = string.Empty;
                using (WebResponse webResponse = WebReq.GetResponse())
                {
                    using (Stream webStream = webResponse.GetResponseStream())
                    {
                        StreamReader sr = new StreamReader(webStream);
                        response = sr.ReadToEnd();

                        storedTokenTime = DateTime.Now;
                        storedTokenValue = "Bearer " + response;
                    }
                    return await Task.Run(() => storedTokenValue);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Fetches a token only when none is cached or the cached one has expired. If none is
        /// obtained, the text is returned untranslated.
        /// </summary>
        public string Translate(string text, string targetLanguageCode)
        {
            // A null from GetAccessToken is stored too, which leaves the cache empty so the next
            // call tries again.
            if (string.IsNullOrEmpty(storedTokenValue) || DateTime.Now - storedTokenTime >= TokenCacheDuration)
            {
                if (string.IsNullOrEmpty(SubscriptionKey))
                {
                    throw new Exception("SubscriptionKey not set.");
                }
                storedTokenValue = GetAccessToken(SubscriptionKey);
            }
            if (string.IsNullOrEmpty(storedTokenValue))
            {
                return text;
            }
            var from = "en-US";
            var source = new[] { new { Text = text } };
            var requestBody = JsonConvert.SerializeObject(source);

            // The final URI gets from=en-US and the language code, and the body is a one-element
            // JSON array [{"Text": ...}].
            var uri = TranslatorServiceTranslateUri ?? "";
            // Create the http request and add the headers you just got.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri + "&from=" + from + "&to=" + targetLanguageCode);

            httpWebRequest.Headers.Add("Authorization", storedTokenValue);
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";

            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(requestBody);
            }
            WebResponse response = null;

            try
            {
                response = httpWebRequest.GetResponse();

                using (StreamReader stream = new StreamReader(response.GetResponseStream()))
                {
                    // Read out the response
                    var objText = stream.ReadToEnd();
                    dynamic jsonArray = JsonConvert.DeserializeObject(objText);

                    // Reads the first translation of the first input item from the service's array
                    // response.
                    string translation = jsonArray[0]["translations"][0]["text"].ToString();
                    return translation;
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
                // Failures while reading or parsing the response are logged and the source text is
                // returned, so that value stays in English.
                return text;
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
        public string ReplaceAt(string str, int index, int length, string replace)
        {
            // Clamps the removal to the end of the string before inserting. ReplaceAt(" \"Hi\",",
            // 2, 2, "Salut") removes Hi and gives " \"Salut\",".
            return str.Remove(index, Math.Min(length, str.Length - index)).Insert(index, replace);
        }
    }
}
