/*
 * A deployment step that pushes page cache data to the app manager's connector API. Execute reads
 * the page definitions through VirtualPageService.CheckPageFileOverride and rewrites each page URL
 * against the virtual page base URL. ModelMapper maps each page to a page payload and a widget
 * payload, which are POSTed to two endpoints. Both endpoints share a uniqueId made from the MD5 of
 * the lowercased SpUrl. SpUrl, AppManagerUrl, AkQueryKey and Properties must be set first, and
 * errors are printed or swallowed rather than thrown.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Models.Helpers;
using Zenlatro.SiteDeployer.Services;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Zenlatro.SiteDeployer.Steps
{
    public class UpdatePageCache : ISiteDeployerStep
    {
        private const string _siteDefinitionsDirectory = "SiteDefinitions";
        private const string _pageContentDirectory = "PageContent";

        public string AssetDirectory { get; set; }

        public string StepName
        {
            get { return "Update Page Cache"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        public string SpUrl { get; set; }
        public string AppManagerUrl { get; set; }
        public string AkQueryKey { get; set; }
        public void Execute()
        {
            try
            {
                string spWebURLMD5Hash = string.IsNullOrEmpty(SpUrl) ? null : CalculateMD5Hash(SpUrl.ToLower());
                // uniqueId is the hash as lowercase hex, identical for both endpoints.
                string pageCachePosOperationUrl = AppManagerUrl + "/api/connector/cachepageobjects?uniqueId="+ spWebURLMD5Hash.ToLower();
                string widgetCachePosOperationUrl= AppManagerUrl + "/api/connector/savepagewidgets?uniqueId=" + spWebURLMD5Hash.ToLower();
                VirtualPageService virtualPageService = new VirtualPageService();
                virtualPageService.AssetDirectory = Properties.AssetDirectory;
                virtualPageService.SiteId = string.Empty;
                virtualPageService.EnvironmentPath = Properties.EnvironmentalPath;

                try
                {
                    var pageFileModel = virtualPageService.CheckPageFileOverride();
                    foreach (var page in pageFileModel)
                    {

                        var spWebUrlPath = new VirtualPageService().GetVirtualPageUrl("", "");
                        if (!string.IsNullOrWhiteSpace(page.PageUrl))
                        {                           
                            page.PageUrl = spWebUrlPath + "/pages/" + page.PageUrl;
                        }
                        else
                        {                           
                            page.PageUrl = spWebUrlPath;
                        }
                        var serializedModel = ModelMapper.MapCacheModelToPage(page);
                        var serializedObject = serializedModel.Item1;
                        var serializedWidgetObject = serializedModel.Item2;

                        // A new client is created for each page, with a 5-minute timeout.
                        using (var _pageCachePosClient = new HttpClient())
                        {
                            _pageCachePosClient.Timeout = new TimeSpan(0, 5, 0);

                            using (var posRequest = new HttpRequestMessage(HttpMethod.Post, pageCachePosOperationUrl))
                            {

                                // The query key goes on the client's default headers, so it is
                                // also sent with the widget request below.
                                _pageCachePosClient.DefaultRequestHeaders.Add("X-Zenlatro-QueryKey", AkQueryKey);
                                using (var content = new StringContent(serializedObject,
                                       System.Text.Encoding.UTF8, "application/json"))
                                {
                                    posRequest.Content = content;
                                    
                                    // .Result blocks until the headers arrive. A non-success
                                    // status throws into the inner catch, which skips this page's
                                    // widget post and all remaining pages. The body is read but
                                    // not used.
                                    using (var response = _pageCachePosClient.SendAsync(posRequest, HttpCompletionOption.ResponseHeadersRead).Result)
                                    {
                                        response.EnsureSuccessStatusCode();
                                        string posResponse = response.Content.ReadAsStringAsync().Result;
                                    }
                                }
                            }

                            using (var posWidgetRequest = new HttpRequestMessage(HttpMethod.Post, widgetCachePosOperationUrl))
                            {
                                using (var content = new StringContent(serializedWidgetObject,
                                       System.Text.Encoding.UTF8, "application/json"))
                                {
                                    posWidgetRequest.Content = content;

                                    using (var response = _pageCachePosClient.SendAsync(posWidgetRequest, HttpCompletionOption.ResponseHeadersRead).Result)
                                    {
                                        response.EnsureSuccessStatusCode();
                                        string posResponse = response.Content.ReadAsStringAsync().Result;
                                    }
                                }
                            }
                        }
                    }

                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Cache updated successfully...");
                    Console.ResetColor();
                }
                catch (Exception ex)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Please check the format of your JSON file..., " + ex.Message);
                    Console.ResetColor();
                }
            }
            catch (Exception)
            {
                
            }            
        }

        private string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = MD5.Create();
            // ASCII encoding turns any non-ASCII character into '?', so URLs differing only in
            // such characters hash the same.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // "X2" gives two uppercase hex digits per byte, 32 characters in all.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
