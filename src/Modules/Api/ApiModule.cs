/*
 * Sends JSON requests to the API through one HttpClient rooted at the configured base address, and
 * keeps a rotating access token that every call shares. Get and Post both go through Request.
 * Request adds the user agent, the JSON body and an Authorization header, and treats any status
 * other than 200 as a RequestFailedException. It also stores the token the server returns in
 * X-Token for the next call. A 401 clears the cached token and repeats the call once, so
 * GetRotationToken asks the authentication module for a fresh token; AppendQueryToken and GetUrl
 * build addresses for connections made outside Request.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Exceptions;
using Lorvotia.Client.DesktopSync.Core.Modules.Authentication;
using Microsoft.Extensions.Options;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api
{
    public class ApiModule : IApiModule
    {
        /// <summary>
        /// Created once in the constructor; relative URLs given to Request resolve against its
        /// BaseAddress.
        /// </summary>
        private HttpClient _httpClient;
        private readonly IOptions<ApiOptions> _apiOptions;
        private readonly ITokenAuthenticationModule _authenticationModule;
        /// <summary>
        /// Token cache shared by every call: null or blank means the next GetRotationToken fetches
        /// a new one, each 200 response may replace it, and a 401 clears it.
        /// </summary>
        private string _rotationToken;

        public ApiModule(IOptions<ApiOptions> apiOptions, ITokenAuthenticationModule authenticationModule)
        {
            _apiOptions = apiOptions;
            _authenticationModule = authenticationModule;
            _httpClient = new HttpClient
            {
                BaseAddress = apiOptions.Value.BaseAddress
            };
        }

        public async Task<TResponse> Get<TResponse>(string url, CancellationToken cancellationToken = default)
        {
            return await Request<TResponse>(url: url, method: HttpMethod.Get, model: null, cancellationToken: cancellationToken);
        }

        public async Task<TResponse> Post<TResponse>(string url, object model, CancellationToken cancellationToken = default)
        {
            return await Request<TResponse>(url: url, method: HttpMethod.Post, model: model, cancellationToken: cancellationToken);
        }

        public async Task Post(string url, object model, CancellationToken cancellationToken = default)
        {
            await Request(url: url, method: HttpMethod.Post, model: model, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Adds the current token as the "token" query parameter and keeps any existing parameters;
        /// if no token is obtained and the URI had no query, the URI comes back as given. Nothing
        /// here retries or reads a new token from a response.
        /// </summary>
        public async Task<Uri> AppendQueryToken(Uri uri, CancellationToken cancellationToken)
        {
            var builder = new UriBuilder(uri);
            var query = HttpUtility.ParseQueryString(builder.Query);
            var rotationToken = await GetRotationToken(cancellationToken);
            if (!string.IsNullOrWhiteSpace(rotationToken))
            {
                query["token"] = rotationToken;
            }

            // The query is rewritten only when there is something to write; ToString on the parsed
            // collection yields the encoded name=value form.
            if (query.Count > 0)
            {
                builder.Query = query.ToString();
            }
            return builder.Uri;
        }

        public string GetUrl(string path, string scheme)
        {
            var builder = new UriBuilder(_httpClient.BaseAddress);
            builder.Scheme = scheme;
            builder.Path = $"{_httpClient.BaseAddress.AbsolutePath.Trim('/')}/{path.TrimStart('/')}";
            return builder.Uri.ToString();
        }

        /// <summary>
        /// Same steps as Request&lt;TResponse&gt;, but the response body is not read.
        /// </summary>
        private async Task Request(string url, HttpMethod method, object model, CancellationToken cancellationToken, int retries = 1)
        {
            try
            {
                // A new HttpRequestMessage is built on every attempt, because HttpClient will not
                // send the same message instance twice.
                using (var request = new HttpRequestMessage(method, url))
                {
                    request.Headers.Add("User-Agent", _apiOptions.Value.UserAgent);
                    if (model != null)
                    {
                        request.Content = GetJsonContent(model);
                    }
                    // The header is set on each request rather than on the client, so each attempt
                    // uses the token as it currently stands, including one fetched just after a
                    // 401.
                    await AddAuthorizationHeader(request, cancellationToken);
                    using (var response = await _httpClient.SendAsync(request, cancellationToken))
                    {
                        // Only 200 counts as success; any other status, including other 2xx codes,
                        // becomes a RequestFailedException, and the catch below picks out only
                        // 401.
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            throw new RequestFailedException(response.StatusCode, response.ReasonPhrase);
                        }
                        // The server's X-Token becomes the token for later calls; the ?? keeps the
                        // cached token when the first value is null.
                        _rotationToken = response.Headers.GetValues("X-Token").FirstOrDefault() ?? _rotationToken;
                        return;
                    }
                }
            }
            catch(RequestFailedException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                // retries starts at 1, so a call is sent at most twice: the first 401 retries with
                // 0, and a second 401 is rethrown to the caller. Clearing the token makes
                // GetRotationToken fetch a new one for the retry.
                if (retries <= 0) { throw; }
                _rotationToken = null;
                await Request(url, method, model, cancellationToken, retries: retries - 1);
            }
        }

        private async Task<TResponse> Request<TResponse>(string url, HttpMethod method, object model, CancellationToken cancellationToken, int retries = 1)
        {
            try
            {
                using (var request = new HttpRequestMessage(method, url))
                {
                    request.Headers.Add("User-Agent", _apiOptions.Value.UserAgent);
                    if (model != null)
                    {
                        request.Content = GetJsonContent(model);
                    }
                    await AddAuthorizationHeader(request, cancellationToken);
                    using (var response = await _httpClient.SendAsync(request, cancellationToken))
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            throw new RequestFailedException(response.StatusCode, response.ReasonPhrase);
                        }
                        _rotationToken = response.Headers.GetValues("X-Token").FirstOrDefault() ?? _rotationToken;
                        var responseString = await response.Content.ReadAsStringAsync();
                        // The whole body is read as a string and deserialized with
                        // Newtonsoft.Json; a JSON null body yields default(TResponse).
                        return JsonConvert.DeserializeObject<TResponse>(responseString);
                    }
                }
            }
            catch(RequestFailedException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (retries <= 0) { throw; }
                _rotationToken = null;
                return await Request<TResponse>(url, method, model, cancellationToken, retries: retries - 1);
            }
        }

        /// <summary>
        /// The token is sent as "token &lt;value&gt;"; when no token is available, the request goes
        /// out with no Authorization header.
        /// </summary>
        private async Task AddAuthorizationHeader(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var rotationToken = await GetRotationToken(cancellationToken);
            request.Headers.Remove("Authorization");
            if(!string.IsNullOrWhiteSpace(rotationToken))
            {
                request.Headers.Add("Authorization", $"token {rotationToken}");
            }
        }

        /// <summary>
        /// Returns the cached token if it is non-blank. Otherwise it asks the authentication module
        /// for a new one and caches whatever comes back, even a blank value, which triggers another
        /// fetch on the next call.
        /// </summary>
        private async Task<string> GetRotationToken(CancellationToken cancellationToken)
        {
            if (!string.IsNullOrWhiteSpace(_rotationToken))
            {
                return _rotationToken;
            }
            _rotationToken = await _authenticationModule.GetNewRotationToken(cancellationToken: cancellationToken);
            return _rotationToken;
        }

        /// <summary>
        /// A null model stays null, so no body is attached; the Request methods already skip null
        /// models.
        /// </summary>
        private StringContent GetJsonContent(object model)
        {
            if (model == null)
            {
                return null;
            }
            return new StringContent(JsonConvert.SerializeObject(model), Encoding.UTF8, "application/json");
        }
    }
}
