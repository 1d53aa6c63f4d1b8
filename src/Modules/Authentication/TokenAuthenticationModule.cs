/*
 * Exchanges a refresh token for a rotation token. UpdateRefreshToken stores the refresh token, and
 * GetNewRotationToken posts it as a JSON login request to the configured address. Only a 200 reply
 * is accepted; any other status, including other 2xx codes, throws RequestFailedException with the
 * status and reason. The token is then read from the reply's Result. The refresh token must be set
 * first, or the request is sent without one.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Exceptions;
using Lorvotia.Client.DesktopSync.Core.Modules.Authentication.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Authentication
{
    /// <summary>
    /// Signs in with the refresh token and hands out the rotation token the service returns.
    /// </summary>
    public class TokenAuthenticationModule : ITokenAuthenticationModule
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One client serves every request this module sends.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly IOptions<AuthenticationOptions> _authenticationOptions;
        private string _refreshToken;

        public TokenAuthenticationModule(IOptions<AuthenticationOptions> authenticationOptions)
        {
            _authenticationOptions = authenticationOptions;
        }

        public void UpdateRefreshToken(string token)
        {
            // Replaces the stored token; later requests send the new value.
            _refreshToken = token;
        }

        public async Task<string> GetNewRotationToken(CancellationToken cancellationToken)
        {
            _logger.Debug(nameof(GetNewRotationToken));
            var requestModel = new LoginRequestModel
            {
                Credential = new CredentialModel { Refresh = _refreshToken }
            };
            var content = new StringContent(JsonConvert.SerializeObject(requestModel), Encoding.UTF8, "application/json");
            // The response is disposed once the token has been read.
            using (var response = await _httpClient.PostAsync(_authenticationOptions.Value.BaseAddress, content, cancellationToken))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new RequestFailedException(response.StatusCode, response.ReasonPhrase);
                }
                var responseModel = JsonConvert.DeserializeObject<LoginResponseModel>(await response.Content.ReadAsStringAsync());
                return responseModel.Result.Token;
            }
        }
    }
}
