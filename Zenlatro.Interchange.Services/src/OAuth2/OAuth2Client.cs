namespace Zenlatro.Interchange.Services.OAuth2
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IdentityModel.Tokens.Jwt;
    using System.Linq;
    using System.Net;
    using System.Security.Claims;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using Zenlatro.Common;
    using Zenlatro.Common.Interfaces;
    using Zenlatro.Common.Entities;
    using Zenlatro.Common.Utilities;
    using Zenlatro.Interchange.Core.Factory;
    using Zenlatro.Logging;    
    using Microsoft.IdentityModel.Clients.ActiveDirectory;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using RestSharp;
    using RestSharp.Authenticators;
    using Zenlatro.Interchange.Core.Interfaces;
    using Zenlatro.Interchange.Core;
    using Serializer = Zenlatro.Common.Utilities.Serializer;

    public partial class OAuth2Client : IOAuthClient
    {
        private readonly IRequestFactory _factory;

        public OAuth2Client(TenantAuthConfig customAuthConfig)
        {
            this._factory = new RequestFactory();
            this.AuthConfiguration = customAuthConfig;
            this.AccessCodeServiceEndpoint = new Endpoint(this.AuthConfiguration.AuthorizeUri);
            this.AccessTokenServiceEndpoint = new Endpoint(this.AuthConfiguration.TokenUri);
        }

        public string AccessToken { get; private set; }

        public string IdToken { get; private set; }

        public string RefreshToken { get; private set; }

        public string TokenType { get;  private set; }

        private string GrantType { get; set; }

        public DateTime ExpiresAt { get; private set; }

        public string TokenResponse { get; private set; }

        public string State { get; private set; }
       
        private Endpoint AccessCodeServiceEndpoint { get; }

        private Endpoint AccessTokenServiceEndpoint { get; }

        private TenantAuthConfig AuthConfiguration { get; }

        public string GetLoginUri(string state = null)
        {
            var client = _factory.CreateClient();
            client.BaseUrl = new Uri(this.AccessCodeServiceEndpoint.BaseUri);
            var request = this._factory.CreateRequest();
            request.Resource = this.AccessCodeServiceEndpoint.Resource;
            request.Method = Method.GET;
            request.AddObject(new
            {
                response_type = "code",
                client_id = this.AuthConfiguration.ClientId,
                redirect_uri = this.AuthConfiguration.RedirectUri
            });

            if (!string.IsNullOrEmpty(this.AuthConfiguration.Scope))
            {
                request.AddObject(new
                {
                    scope = this.AuthConfiguration.Scope
                });
            }


            Uri uri = client.BuildUri(request);
            return uri.ToString();
        }

        public async Task<TokenResponse> AcquireToken(NameValueCollection parameters)
        {
            this.GrantType = "authorization_code";
            this.CheckErrorAndSetState(parameters);
            await this.QueryAccessToken(parameters, "", "", this.GrantType);
            return new TokenResponse() { Token = TokenResponse, Bearer = AccessToken, ExpireAt = ExpiresAt };

        }

        public async Task<TokenResponse> QueryAccessToken(NameValueCollection parameters, string refreshToken, string resourceId, string grantType)
        {
            var client = _factory.CreateClient();
            client.BaseUrl = new Uri(this.AccessTokenServiceEndpoint.BaseUri);
            var request = this._factory.CreateRequest();
            request.Resource = this.AccessTokenServiceEndpoint.Resource;
            request.Method = Method.POST; 
            if (!string.IsNullOrEmpty(grantType))
            {
                this.GrantType = grantType;
            }
            else if (!string.IsNullOrEmpty(refreshToken))
            {
                this.GrantType = "refresh_token";
            }
            request.AddObject(new
            {
                client_id = this.AuthConfiguration.ClientId,
                client_secret = this.AuthConfiguration.ClientSecret,
                grant_type = this.GrantType
            });

            if (this.GrantType == "refresh_token")
            {
                if (string.IsNullOrEmpty(refreshToken))
                {
                    refreshToken = parameters.GetOrThrowUnexpectedResponse("refresh_token");
                }
                request.AddObject(new
                {
                    refresh_token = refreshToken
                });
                if (!string.IsNullOrEmpty(resourceId))
                {
                    request.AddObject(new
                    {
                        resource = resourceId
                    });
                }

            }
            else
            {
                request.AddObject(new
                {
                    code = parameters.GetOrThrowUnexpectedResponse("code"),
                    redirect_uri = this.AuthConfiguration.RedirectUri,
                });
                if (!string.IsNullOrEmpty(resourceId))
                {
                    request.AddObject(new
                    {
                        resource = resourceId
                    });
                }
            }

            if (!string.IsNullOrEmpty(this.AuthConfiguration.RequestedTokenUse))
            {
                request.AddObject(new
                {
                    requested_token_use = this.AuthConfiguration.RequestedTokenUse
                });
            }

            var response = await client.ExecuteAndVerify(request);

            this.TokenResponse = response.Content;
            this.AccessToken = CommonUtility.ParseTokenResponse(response.Content, "access_token");
            this.IdToken = CommonUtility.ParseTokenResponse(response.Content, "id_token");

            if (string.IsNullOrEmpty(this.AccessToken))
            {
                TraceEvents.Log.Error("QueryAccessToken ERROR");
                if (!string.IsNullOrEmpty(response.Content))
                {
                    TraceEvents.Log.Error(response.Content);
                    throw new Exception(response.Content);

                }
                else
                {
                    throw new UnexpectedResponseException("access_token");
                }

            }

            if(GrantType != "refresh_token")  this.RefreshToken = CommonUtility.ParseTokenResponse(response.Content, "refresh_token");


            this.TokenType = CommonUtility.ParseTokenResponse(response.Content, "token_type");

            if (int.TryParse( CommonUtility.ParseTokenResponse(response.Content, "expires_in") , out int expiresIn))
                this.ExpiresAt = DateTime.Now.AddSeconds(expiresIn);

            return new TokenResponse() { Token = TokenResponse, Bearer = AccessToken, ExpireAt = ExpiresAt };
        }

        public async Task<object> GetData(string uri, Dictionary<string,string> headers, string token)
        {
            var endpoint = new Endpoint(uri);
            var client = _factory.CreateClient();
            client.BaseUrl = new Uri(endpoint.BaseUri);
            var accessToken = CommonUtility.ParseTokenResponse(token, "access_token");
            client.AddDefaultHeader("Authorization", $"Bearer {accessToken}");
            var request = this._factory.CreateRequest();
            if(headers!=null && headers.Count > 0)
            {
                foreach(string headerName in headers.Keys)
                {
                    request.AddHeader(headerName, headers[headerName]);
                }
            }

            request.Resource = endpoint.Resource;
            request.Method = Method.GET;
            IRestResponse response;
            try
            {
                response = await client.ExecuteAndVerify(request);
            }
            catch (UnexpectedResponseException e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
            
            return response.Content;
        }

        public async Task<byte[]> GetRawBytesData(string uri, NameValueCollection param, string token)
        {
            var endpoint = new Endpoint(uri);
            var client = _factory.CreateClient();
            client.BaseUrl = new Uri(endpoint.BaseUri);
            var accessToken = CommonUtility.ParseTokenResponse(token, "access_token");
            client.AddDefaultHeader("Authorization", $"Bearer {accessToken}");
            var request = this._factory.CreateRequest();
           
            request.Resource = endpoint.Resource;
            request.Method = Method.GET;
            IRestResponse response;
            try
            {
                response = await client.ExecuteAndVerify(request);
            }
            catch (UnexpectedResponseException e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }

            return response.RawBytes;
        }

        public async Task<object> UpdateData(string uri, string method, NameValueCollection param, Dictionary<string, string> headers , string jsonData, string token, bool useAppToken=false)
        {
            var client = _factory.CreateClient();
            var request = GetRequestForUpdate(client, uri, method, headers, token, useAppToken);

            request.AddHeader("Content-Type", "application/json");// Force the header to be "Content-Type: application/json"
            if (!string.IsNullOrEmpty(jsonData))
            {
                var requestBody = JsonConvert.DeserializeObject(jsonData);
                request.AddParameter("application/json", requestBody, ParameterType.RequestBody);
            }
            IRestResponse response;
            try
            {
                response = await client.ExecuteAndVerify(request);
            }
            catch (UnexpectedResponseException e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
            return response;
        }

        public async Task<object> UpdateData(string uri, string method, NameValueCollection param, Dictionary<string, string> headers, byte[] binaryData, string token)
        {
            var client = _factory.CreateClient();
            var request = GetRequestForUpdate(client, uri, method, headers, token);

            request.AddParameter("image/jpeg", binaryData, ParameterType.RequestBody);

            IRestResponse response;
            try
            {
                response = await client.ExecuteAndVerify(request);
            }
            catch (UnexpectedResponseException e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
            return response;
        }


        public async Task<object> QuerySharePointListItems(string token, string siteUrl, string listName, string skipToken, Dictionary<string, string> oDataParams)
        {
            string oDataQueryString = "";
            if (oDataParams != null && oDataParams.Count > 0)
            {
                foreach (KeyValuePair<string, string> param in oDataParams)
                {
                    if (string.IsNullOrEmpty(oDataQueryString))
                        oDataQueryString = $"{param.Key}={param.Value}";
                    else
                        oDataQueryString = $"{oDataQueryString}&{param.Key}={param.Value}";

                }
            }

            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);
            string uri;
            if (!string.IsNullOrEmpty(skipToken))
            {
                TraceEvents.Log.Debug($"/api/sharepoint/items => (ORIG) skipToken => {skipToken};oDataQueryString => {oDataQueryString}");
                skipToken = $"%24skiptoken={Uri.EscapeDataString(skipToken.Replace("$skiptoken=",""))}";
                oDataQueryString = $"{'&'}{Uri.EscapeDataString(oDataQueryString.TrimStart('&')).Replace("%3D", "=").Replace("%26","&")}";
                TraceEvents.Log.Debug($"/api/sharepoint/items => (NEW) skipToken => {skipToken}; oDataQueryString => {oDataQueryString}");
                uri = $"{siteUrl.TrimEnd('/')}/_api/web/lists/GetByTitle('{listName}')/items?{skipToken}{oDataQueryString}";
            }
            else
            {
                uri = $"{siteUrl.TrimEnd('/')}/_api/web/lists/GetByTitle('{listName}')/items?{oDataQueryString}";
            }
            TraceEvents.Log.Debug($"/api/sharepoint/items => uri => {uri}");
            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token);
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.GET;
            try
            {
                IRestResponse response = await client.ExecuteAndVerify(request);
                return JsonConvert.DeserializeObject<SharePointRawResponse>(response.Content);
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
        }

        public async Task<object> QuerySharePointListItemsUsingKql(string token, string siteUrl, string listName, Dictionary<string, string> oDataParams)
        {
            string oDataQueryString = "";
            string queryText = "";
            if (oDataParams != null && oDataParams.Count > 0)
            {
                queryText = oDataParams["querytext"];
                foreach (KeyValuePair<string, string> param in oDataParams)
                {
                    if (param.Key.Equals("siteUrl", StringComparison.CurrentCultureIgnoreCase))
                        continue;
                    if (param.Key.Equals("listName", StringComparison.CurrentCultureIgnoreCase))
                        continue;
                    else
                        oDataQueryString = $"{oDataQueryString}&{param.Key}={param.Value}";
                }
            }

            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }

            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);
            string uri;

            uri = $"{siteUrl.TrimEnd('/')}/_api/search/postquery?{oDataQueryString}";
            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token,true);
            client.AddDefaultHeader("Content-Type", "application/json;odata=verbose");
            await this.AddRequestDigestHeader(client, siteUrl, token);

            var request = _factory.CreateRequest();

            request.Resource = endpoint.Resource;
            request.Method = Method.POST;

            string querypayload = $"'Querytext' : {JsonConvert.ToString(queryText, '\'')}";
            if (oDataParams.ContainsKey("startrow"))
            {
                querypayload = $"{querypayload}, 'StartRow': '{oDataParams["startrow"]}'";
            }
            if (oDataParams.ContainsKey("RowLimit"))
            {
                querypayload = $"{querypayload}, 'RowLimit': '{oDataParams["RowLimit"]}'";
            }
            if (oDataParams.ContainsKey("RowsPerPage"))
            {
                querypayload = $"{querypayload}, 'RowsPerPage': '{oDataParams["RowsPerPage"]}'";
            }
            if (oDataParams.ContainsKey("trimduplicates"))
            {
                querypayload = $"{querypayload}, 'TrimDuplicates': '{oDataParams["trimduplicates"]}'";
            }
            if (oDataParams.ContainsKey("enablesorting"))
            {
                querypayload = $"{querypayload}, 'EnableSorting': '{oDataParams["enablesorting"]}'";
            }
            if (oDataParams.ContainsKey("sortlist"))
            {
                var sortprops = oDataParams["sortlist"].Replace("'", "").Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries);
                List<string> sorting = new List<string>();
                foreach (var prop in sortprops)
                {
                    var propName = prop.Split(new char[] { ':'})[0];
                    var propVal = prop.Split(new char[] { ':' })[1].Equals("ascending", StringComparison.CurrentCultureIgnoreCase) ? "0" : "1";
                    sorting.Add("{'Property':'" + propName + "', 'Direction':'" + propVal + "'}");
                }
                querypayload = $"{querypayload}, 'SortList': " + "{ 'results' : [" + string.Join(",", sorting) + "]}";
            }

            if (oDataParams.ContainsKey("refiners"))
            {
                var refinerprops = oDataParams["refiners"];
                querypayload = $"{querypayload}, 'Refiners': " + "" + JToken.Parse(refinerprops).ToString(Formatting.None) + "";
            }
            if (oDataParams.ContainsKey("selectproperties"))
            {
                var selectprops = oDataParams["selectproperties"].Replace("'", "").Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries);
                querypayload = $"{querypayload}, 'SelectProperties': " + "{ 'results' : [" + string.Join(",", selectprops.Select(p => "'" + p + "'")) + "]}";
            }
            if (oDataParams.ContainsKey("refinementfilters"))
            {
                var refinementprops = oDataParams["refinementfilters"];
                querypayload = $"{querypayload}, 'RefinementFilters': " + "{ 'results' : " + JArray.Parse("[" + refinementprops + "]").ToString(Formatting.None) + "}";
            }

            querypayload += "}";
            var payload = "{" +
               "'request':" +
               "{" +
               "'__metadata' : { 'type' : 'Microsoft.Office.Server.Search.REST.SearchRequest'}," +
               querypayload +
               "}";

            TraceEvents.Log.Debug($"QuerySharePointListItemsUsingKql => querypayload = > {querypayload}");
            TraceEvents.Log.Debug($"QuerySharePointListItemsUsingKql => payload = > {payload}");

            var json = JObject.Parse(payload);
            request.AddParameter("application/json;odata=verbose", JsonConvert.SerializeObject(json), ParameterType.RequestBody);
            request.RequestFormat = DataFormat.Json;
           

            try
            {
                IRestResponse response = await client.ExecuteAndVerify(request);
                SharePointRawResponse newresponse = JsonConvert.DeserializeObject<SharePointRawResponse>(response.Content);


                return newresponse.d;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
        }

        public async Task<object> AddSharePointListItem(string token, string siteUrl, string listName, string item)
        {
            if (string.IsNullOrEmpty(item))
                return null;

            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);

            var uri = $"{siteUrl.TrimEnd('/')}/_api/web/lists/GetByTitle('{listName}')/items";
            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token, true);
            client.AddDefaultHeader("Content-Type", "application/json;odata=verbose");
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.POST;

            await this.AddRequestDigestHeader(client, siteUrl, token);

            request.AddParameter("application/json;odata=verbose", item, ParameterType.RequestBody);

            request.RequestFormat = DataFormat.Json;

            try
            {
                IRestResponse response = await client.ExecuteAndVerify(request);
                if(response != null)
                {
                    if(response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new Exception(response.Content);
                    }
                }
                SharePointRawResponse newresponse = JsonConvert.DeserializeObject<SharePointRawResponse>(response.Content);

                return newresponse.d;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }

        }

        public async Task<object> UpdateSharePointListItem(string token, string siteUrl, string listName, string itemId, string item)
        {
            if (string.IsNullOrEmpty(item))
                return null;

            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);

            var uri = $"{siteUrl.TrimEnd('/')}/_api/web/lists/GetByTitle('{listName}')/items({itemId})";
            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token, true);
            client.AddDefaultHeader("Content-Type", "application/json;odata=verbose");
            client.AddDefaultHeader("X-HTTP-Method", "MERGE");
            client.AddDefaultHeader("IF-MATCH", '*'.ToString());
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.POST;
            await this.AddRequestDigestHeader(client, siteUrl, token);
            request.AddParameter("application/json;odata=verbose", item, ParameterType.RequestBody);

            request.RequestFormat = DataFormat.Json;

            try
            {
                IRestResponse response = await client.ExecuteAndVerify(request);

                SharePointRawResponse newresponse = JsonConvert.DeserializeObject<SharePointRawResponse>(response.Content);
                if(response.Content != null && response.Content.Contains("System.UnauthorizedAccessException"))
                {
                    throw new Exception(response.Content);
                }
                return newresponse;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
        }

        public async Task<object> DeleteSharePointListItem(string token, string siteUrl, string listName, string itemId)
        {
            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);

            var uri = $"{siteUrl.TrimEnd('/')}/_api/web/lists/GetByTitle('{listName}')/items({itemId})";
            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token);
            client.AddDefaultHeader("X-HTTP-Method", "DELETE");
            client.AddDefaultHeader("IF-MATCH", '*'.ToString());
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.POST;
            await this.AddRequestDigestHeader(client, siteUrl, token);

            request.RequestFormat = DataFormat.Json;

            try
            {
                return await client.ExecuteAndVerify(request);
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }

        }

        private string GetActualAccessTokenWhenADIsFalse(string token, string siteUrl)
        {
            if (token.Equals("AADWithUrl"))
            {
                var centraladmin = ObjectFactory.Resolve<ICentralAdmin>();
                return centraladmin.GetAccessTokenForAzureAdFalse(token, siteUrl);
            }
            else
                return token;
        }
        public async Task<object> GetListItemCount(string token, string siteUrl, string listname)
        {
            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);

            var uri = $"{siteUrl.TrimEnd('/')}/_api/web/lists/GetByTitle('{listname}')/ItemCount";
            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token);
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.GET;

            await this.AddRequestDigestHeader(client, siteUrl, token);

            request.RequestFormat = DataFormat.Json;
            request.AddHeader("Accept", "application/json;odata=verbose");

            try
            {
                IRestResponse response = await client.ExecuteAndVerify(request);
                SharePointRawResponse newresponse = JsonConvert.DeserializeObject<SharePointRawResponse>(response.Content);


                return newresponse.d;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
        }

        public async Task<object> QuerySharePointListItemsUsingCaml(string token, string siteUrl, string listName, string camlQuery, string odataQuery, string pageInfo = "")
        {
            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);

            var uri = $"{siteUrl.TrimEnd('/')}/_api/web/lists/GetByTitle('{listName}')/GetItems";
            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token);
            client.AddDefaultHeader("Content-Type", "application/json;odata=verbose");

            await this.AddRequestDigestHeader(client, siteUrl, token);

            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.POST;
            CamlPayLoad payLoad = new CamlPayLoad(camlQuery);
            var serializedPayload = JsonConvert.SerializeObject(payLoad);
            if (!string.IsNullOrEmpty(pageInfo))
            {
                // The next page starts after the position the previous page ended at.
                var paged = JObject.Parse(serializedPayload);
                paged["query"]["ListItemCollectionPosition"] = new JObject { ["PagingInfo"] = pageInfo };
                serializedPayload = paged.ToString(Formatting.None);
            }
            request.AddParameter("application/json;odata=verbose", serializedPayload, ParameterType.RequestBody);
            request.RequestFormat = DataFormat.Json;
            try
            {
                TraceEvents.Log.Debug($"QuerySharePointListItemsUsingCaml => siteUrl => {siteUrl}; listName => {listName}; camlQuery => {camlQuery}; odataQuery => {odataQuery}");
                IRestResponse response = await client.ExecuteAndVerify(request);
                TraceEvents.Log.Debug($"QuerySharePointListItemsUsingCaml => listName => {listName} response.Content => {response.Content}");
                SharePointRawResponse newresponse = JsonConvert.DeserializeObject<SharePointRawResponse>(response.Content);

                return newresponse.value!=null? newresponse.value : newresponse.d.results;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }

        }

        public async Task<object> QuerySharePointListItemsUsingODataGet(string token, string siteUrl, string listName, string odataQuery, bool includeMetadata = true)
        {
            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);
            var uri = $"{siteUrl.TrimEnd('/')}/_api/web/lists/GetByTitle('{listName}')/Items?{odataQuery}";
            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token);
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.GET;
            if (!includeMetadata) request.AddHeader("Accept", "application/json;odata=nometadata");
            request.RequestFormat = DataFormat.Json;
            try
            {
                TraceEvents.Log.Debug($"QuerySharePointListItemsUsingCamlGet => siteUrl => {siteUrl}; listName => {listName}; odataQuery => {odataQuery}");
                IRestResponse response = await client.ExecuteAndVerify(request);
                TraceEvents.Log.Debug($"QuerySharePointListItemsUsingCamlGet => response.Content => {response.Content}");
                SharePointRawResponse newresponse = JsonConvert.DeserializeObject<SharePointRawResponse>(response.Content);

                return newresponse.value!=null? newresponse.value : newresponse.d.results;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
        }

        public async Task<object> QuerySharePointWebProperties(string token, string siteUrl, string propertyName)
        {
            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);
            var uri = $"{siteUrl.TrimEnd('/')}/_api/web/{propertyName}";

            if (propertyName == string.Empty)
            {
                uri = $"{siteUrl.TrimEnd('/')}/_api/web/AllProperties";
            }

            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token);
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.POST;
            request.RequestFormat = DataFormat.Json;
            await this.AddRequestDigestHeader(client, siteUrl, token);
            try
            {
                IRestResponse response = await client.ExecuteAndVerify(request);

                return response.Content;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }

        }
        public string SetPrincipal(dynamic user, string token)
        {
            this.GrantType = "authorization_code";
            var tokenHandler = new JwtSecurityTokenHandler();
            try
            {
                IList<Claim> claims = new List<Claim>();
                if (user != null)
                {
                    dynamic json = JObject.Parse(user);
                    claims = new List<Claim>();
                    claims.Add(new Claim("email", json["email"].Value<string>()));
                    claims.Add(new Claim("given_name", json["given_name"].Value<string>()));
                    claims.Add(new Claim("family_name", json["family_name"].Value<string>()));
                }
                else
                {
                    if (tokenHandler.ReadToken(token) is JwtSecurityToken tokenS) claims = (IList<Claim>)tokenS.Claims;
                }

                var identity = new ClaimsIdentity(claims, "OAuth2");
                var principal = new ClaimsPrincipal(identity);

                Thread.CurrentPrincipal = principal;

                return claims.FirstOrDefault(p => p.Type == AuthConfiguration.ClaimsMapping["email"])?.Value;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                return "";
            }


        }

        public async Task<TokenResponse> QueryCredentialTypeToken(string resourceUri, string userName, string password)
        {
            try
            {
                TraceEvents.Log.Debug($"QueryCredentialTypeToken=>resourceUri{resourceUri};userName{userName};LoginUri{AppSettings.ServiceAccountPool.LoginUri}");
                // Creating authentication context and AuthenticationResult
                AuthenticationContext authContext = new AuthenticationContext(AppSettings.ServiceAccountPool.LoginUri, false);
                AuthenticationResult result = await authContext.AcquireTokenAsync(resourceUri, AppSettings.ServiceAccountPool.AppId, new UserPasswordCredential(userName, password));
                TraceEvents.Log.Debug($"QueryCredentialTypeToken=>resourceUri{resourceUri};userName{userName}");
                var authResult = new TokenResponse() { Token = result.AccessToken, Bearer = result.AccessToken };
                authResult.ExpireAt = DateTime.UtcNow.AddSeconds(result.ExpiresOn.UtcDateTime.Subtract(DateTime.UtcNow).TotalSeconds);
                return authResult;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
        }

         public async Task<object> GetCognitiveData(string uri, Dictionary<string,string> headers, string apiKey)
        {
            var endpoint = new Endpoint(uri);
            var client = _factory.CreateClient();
            client.BaseUrl = new Uri(endpoint.BaseUri);
            client.AddDefaultHeader("Ocp-Apim-Subscription-Key", apiKey ?? "");
            var request = _factory.CreateRequest();
            if(headers!=null && headers.Count > 0)
            {
                foreach(string headerName in headers.Keys)
                {
                    request.AddHeader(headerName, headers[headerName]);
                }
            }
           
            request.Resource = endpoint.Resource;
            request.Method = Method.GET;
            IRestResponse response;
            try
            {
                response = await client.ExecuteAndVerify(request);
            }
            catch (UnexpectedResponseException e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
            return response.Content;
        }

        public async Task<object> GetAppInsightsMetrics(string uri, string apiKey)
        {
            var endpoint = new Endpoint(uri);
            var client = _factory.CreateClient();
            client.BaseUrl = new Uri(endpoint.BaseUri);
            client.AddDefaultHeader("x-api-key", apiKey ?? "");
            var request = _factory.CreateRequest();
           
            request.Resource = endpoint.Resource;
            request.Method = Method.GET;
            IRestResponse response;
            try
            {
                response = await client.ExecuteAndVerify(request);
            }
            catch (UnexpectedResponseException e)
            {

                TraceEvents.Log.Error($"AuthClient:GetAppInsightsMetrics:UnexpectedResponseException : {e}");
                throw;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error($"AuthClient:GetAppInsightsMetrics:Exception : {e}");
                throw;
            }
            return response.Content;
        }

        private void CheckErrorAndSetState(NameValueCollection parameters)
        {
            var error = parameters["error"];
            if (!string.IsNullOrWhiteSpace(error))
                throw new UnexpectedResponseException("error");

            this.State = parameters["state"];
        }

        /// <summary>
        /// returns the credential of a custom account
        /// </summary>
        /// <returns></returns>
        private NetworkCredential GetCredential(string accessToken)
        {
            var cred = Serializer.JsonDeserialize<Dictionary<string, string>>(accessToken.Replace("Credential ", ""));
            return new NetworkCredential(cred["UserName"], cred["Password"], cred["Domain"]);
        }

        /// <summary>
        /// returns a client authenticated with a service account or with the bearer token
        /// </summary>
        /// <returns></returns>
        private IRestClient CreateDefaultClient(Endpoint endpoint, string token, bool clearHandlers = false)
        {
            //Checking the service account pool for dedicated users for server to server authentication
            var credential = AppSettings.ServiceAccountPool.Credential;
            var client = _factory.CreateClient();
            client.BaseUrl = new Uri(endpoint.BaseUri);
            if (clearHandlers)
            {
                client.ClearHandlers();
            }
            client.AddDefaultHeader("Accept", "application/json;odata=verbose");
            // if your auth mode = S2S and credentials exist, it is an indication that you are trying the custom account 
            if (AppSettings.GetAuthMode() == "S2S" && credential.Any())
            {
                ICredentials cred;
                if (token.StartsWith("Credential "))
                {
                    cred = GetCredential(token);
                }
                else
                {
                    //Getting the first user domain and username from credential pool
                    var domain = credential.First().Key.Split(char.Parse("\\"));
                    if (domain != null && domain.Length.Equals(2))
                    {
                        cred = new NetworkCredential(domain[1], credential.First().Value, domain[0]);
                    }
                    else
                    {
                        throw new Exception("Invalid format of credentials exists in credentials.json");
                    }
                }
                client.Authenticator = new NtlmAuthenticator(cred);
                client.AddDefaultHeader("X-FORMS_BASED_AUTH_ACCEPTED", "f");

            }
            else
            {
                var accessToken = CommonUtility.ParseTokenResponse(token, "access_token");
                client.AddDefaultHeader("Authorization", $"Bearer {accessToken}");
            }
            return client;
        }

        private async Task<string> GetDigestAsync(string siteUrl, string token)
        {
            string cacheKey = InterChangeKeys.Prefix + ":FormDigest:" + siteUrl + ":" + token;
            string cachedDigest = AppManager.Caching.Get<string>(cacheKey, false);
            if (!string.IsNullOrEmpty(cachedDigest)) return cachedDigest;

            var uri = $"{siteUrl}/_api/contextinfo";
            var endpoint = new Endpoint(uri);

            var client = CreateDefaultClient(endpoint, token);
            client.BaseUrl = new Uri(endpoint.BaseUri);
            client.AddDefaultHeader("Content-Length", "0");
            client.AddDefaultHeader("Content-Type", "application/json;odata=verbose");
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.POST;
            
            try
            {
                var response = await client.ExecuteAndVerify(request);
                var formDigestValue = JsonConvert.DeserializeObject<dynamic>(response.Content).d.GetContextWebInformation.FormDigestValue;
                AppManager.Caching.Add(cacheKey, (string)formDigestValue, new TimeSpan(0, 9, 0), false);
                return formDigestValue;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
        }

        private async Task<bool> AddRequestDigestHeader(IRestClient client, string siteUrl, string token)
        {
            var credential = AppSettings.ServiceAccountPool.Credential;
            // if your auth mode = S2S and credentials exist, it is an indication that you are trying the custom account 
            if (AppSettings.GetAuthMode() == "S2S" && credential.Any())
            {
                string digest = await this.GetDigestAsync(siteUrl, token);
                client.AddDefaultHeader("X-RequestDigest", digest);
                return string.IsNullOrEmpty(digest);
            }
            return false;
        }

        private string GetQueryString(Dictionary<string, string> queryParams)
        {
            string queryString = "?";
            if (queryParams.TryGetValue("selectFields", out string selectFields))
            {
                if(selectFields.Length > 0)
                    queryString = queryString + "$select=" + selectFields + "&";
            }

            if (queryParams.TryGetValue("filterFields", out string filterFields))
            {
                if (filterFields.Length > 0)
                    queryString = queryString + "$filter=" + filterFields + "&";
            }
            if (queryParams.TryGetValue("expandFields", out string expandFields))
            {
                if (expandFields.Length > 0)
                    queryString = queryString + "$expand=" + expandFields + "&";
            }

            if (queryParams.TryGetValue("rowLimit", out string rowLimit))
            {
                if (int.TryParse(rowLimit,out int limit))
                    queryString = queryString +$"$top={limit}&";
            }

            if (queryParams.TryGetValue("skip", out string skip))
            {
                if (int.TryParse(skip, out int toSkip))
                    queryString = queryString + "$skip=" + toSkip;
            }
            return queryString;
        }

		public async Task<object> QuerySharePointListProperties(string token, string siteUrl, string listName)
        {
            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);

            var uri = $"{siteUrl.TrimEnd('/')}/_api/web/lists/getbytitle('{listName}')?$select=*,Fields,EffectiveBasePermissions&$expand=Fields,EffectiveBasePermissions,RootFolder";
            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token);
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.POST;
            request.RequestFormat = DataFormat.Json;

            await this.AddRequestDigestHeader(client, siteUrl, token);

            try
            {
                var response = await client.ExecuteAndVerify(request);
                return response.Content;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }

        }
        public async Task<object> DownloadSharePointFileContent(string token, string siteUrl, string relativeUrl)
        {
            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);
            var uri = $"{siteUrl.TrimEnd('/')}/_api/web/getfilebyserverrelativeurl('{relativeUrl}')/$value";

            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token);
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.GET;
            request.RequestFormat = DataFormat.Json;

            try
            {
                var response = await client.ExecuteAndVerify(request);

                return response.RawBytes;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
        }

        public async Task<object> QuerySharePointListItem(string token, string siteUrl, string listName, string itemId, string selectFields, string extendedProperty = null)
        {
            if (string.IsNullOrEmpty(selectFields))
            {
                selectFields = "Id,Title";
            }
            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);

            // A list id (GUID) is addressed by id, anything else by title; an extended property
            // (such as FieldValuesAsText) is read below the item.
            var list = Guid.TryParse(listName, out var listId) ? $"lists(guid'{listId}')" : $"lists/GetByTitle('{listName}')";
            var uri = $"{siteUrl}/_api/web/{list}/items({itemId}){(string.IsNullOrEmpty(extendedProperty) ? "" : "/" + extendedProperty)}?{(selectFields == "*" ? "" : $"$select={selectFields}")}";

            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token);
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.GET;

            try
            {
                IRestResponse response = await client.ExecuteAndVerify(request);
                JObject item = JObject.Parse(response.Content);
                if (selectFields == "*")
                    return item;
                if (item["d"] is JObject inner)
                    item = inner;
                string[] fields = selectFields.Split(',');
                dynamic eo = new System.Dynamic.ExpandoObject();
                var dict = (IDictionary<String, Object>)eo;

                foreach (string field in fields)
                {
                    if(item[field] != null)
                    {
                        dict.Add(field, item[field].ToString());
                    }
                }
                return eo;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }

        }

        public async Task<object> GetFolderByServerRelativePath(string token, string siteUrl, string folderPath, Dictionary<string, string> queryParams, string additionalPath=null, bool includeMetadata = true)
        {
            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);

            var uri = $"{siteUrl}/_api/web/getfolderbyserverrelativepath(decodedurl='{folderPath}')";
            if(additionalPath != null) { uri = $"{uri}/{additionalPath}"; }

            uri = $"{uri}{GetQueryString(queryParams)}";

            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token);
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.GET;
            if (!includeMetadata) request.AddHeader("Accept", "application/json;odata=nometadata");

            try
            {
                IRestResponse response = await client.ExecuteAndVerify(request);

                return response.Content;
            }
            catch (Exception e)
            {

                TraceEvents.Log.Error(e);
                throw;
             }
        }

        public async Task<object> UploadFileToServer(string token, string siteUrl, string folderPath, string fileName, byte[] arrayBuffer)
        {
            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);

            var uri = $"{siteUrl}/_api/web/getfolderbyserverrelativepath(decodedurl='{folderPath}')/files/add(overwrite=true,url='{fileName}')";

            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token);
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.POST;

            await this.AddRequestDigestHeader(client, siteUrl, token);
            request.AddParameter("application/json;odata=verbose", arrayBuffer, ParameterType.RequestBody);

            try
            {
                IRestResponse response = await client.ExecuteAndVerify(request);
                return response.Content;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
        }

        public async Task<object> GetItems(string token, string siteUrl, Dictionary<string, string> queryParams)
        {
            var listName = queryParams["listName"];
            var payLoad = queryParams["queryPayload"];
            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);

            var uri = $"{siteUrl}/_api/web/Lists/GetByTitle('{listName}')/getitems";
            uri = $"{uri}{GetQueryString(queryParams)}";

            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token);
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.POST;
            request.RequestFormat = DataFormat.Json;
            await this.AddRequestDigestHeader(client, siteUrl, token);

            request.AddParameter("application/json;odata=verbose", payLoad, ParameterType.RequestBody);

            try
            {
                IRestResponse response = await client.ExecuteAndVerify(request);
                return response.Content;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
        }

        public async Task<Object> GetFeatures(string token, string siteUrl, string selectFields, string Id = null)
        {
            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = AuthConfiguration.SharePointUri;
            }
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);
            var uri = $"{siteUrl}/_api/site/features";
            if(Id != null) { uri = $"{uri}/GetByID('{Id}')"; }
            if(selectFields.Length > 0) { uri = $"{uri}?$select={selectFields}"; }

            var endpoint = new Endpoint(uri);
            var client = CreateDefaultClient(endpoint, token);
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.GET;
            request.RequestFormat = DataFormat.Json;

            try
            {
                IRestResponse response = await client.ExecuteAndVerify(request);
                return response.Content;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
        }
    
        private RestSharp.IRestRequest GetRequestForUpdate(IRestClient client, string uri, string method, Dictionary<string, string> headers, string token, bool useAppToken = false)
        {
            var endpoint = new Endpoint(uri);
            client.BaseUrl = new Uri(endpoint.BaseUri);
            var accessToken = useAppToken ? token : CommonUtility.ParseTokenResponse(token, "access_token");

            client.AddDefaultHeader("Authorization", $"Bearer {accessToken}");
            var request = this._factory.CreateRequest();
            request.Resource = endpoint.Resource;

            switch (method.ToLower())
            {
                case "post":
                    request.Method = Method.POST;
                    break;
                case "delete":
                    request.Method = Method.DELETE;
                    break;
                case "patch":
                    request.Method = Method.PATCH;
                    break;
                case "put":
                    request.Method = Method.PUT;
                    break;
            }
            if (headers != null && headers.Count > 0)
            {
                foreach (string headerName in headers.Keys)
                {
                    request.AddHeader(headerName, headers[headerName]);
                }
            }
            return request;
        }
    }
}
