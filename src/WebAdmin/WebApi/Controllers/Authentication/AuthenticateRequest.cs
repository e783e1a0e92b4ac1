/*
 * Turns an incoming HTTP request into a UserToken by reading its Authorization header and routing
 * on the scheme. Bearer tokens are validated as signed access tokens against the shared secret,
 * and API keys are looked up in the key storage. The class also handles refreshing access tokens
 * and checking short-lived download tokens. For these it wires the validator, builder, user file,
 * token file and secret into the static token helpers. A null result means the request is not
 * authenticated.
 */
using Microsoft.AspNetCore.Http;

using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;
using WebAdmin.WebApi.Controllers.Authentication.Storage;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    class AuthenticateRequest : IAuthenticateRequest
    {
        internal AuthenticateRequest(
            IAuthenticatePlasticUser authPlasticUser,
            ApiKeyStorage apiKeyStorage)
        {
            mAuthPlasticUser = authPlasticUser;
            mApiKeyStorage = apiKeyStorage;
        }

        UserToken IAuthenticateRequest.Authenticate(HttpContext context)
        {
            // A missing header converts to a null or empty string, which GetTokenFromHeader maps
            // to null.
            AuthToken authToken = GetTokenFromHeader(context.Request.Headers[AUTHORIZATION]);

            if (authToken == null)
                return null;

            if (authToken.Type == AuthToken.AuthType.Bearer)
            {
                return AuthenticateRequestFromTokens.Authenticate(
                    authToken.Token, new TokenValidator(), SecretToken.Get());
            }

            // Any token that is not bearer is an API key here, since GetTokenFromHeader produces
            // only those two types.
            return AuthenticateRequestFromApiKey.Authenticate(
                authToken.Token, mApiKeyStorage);
        }

        string IAuthenticateRequest.RefreshToken(string refreshToken)
        {
            return AuthenticateRequestFromTokens.Refresh(
                refreshToken,
                new TokenValidator(),
                new TokenBuilder(),
                mAuthPlasticUser,
                UserStorage.GetUsersFile(),
                RefreshTokenStorage.GetTokensFilePath(),
                SecretToken.Get());
        }

        UserToken IAuthenticateRequest.AuthenticateDownload(
            string repoName, int revisionId, string token)
        {
            if (string.IsNullOrEmpty(token))
                return null;

            return AuthenticateRequestFromTokens.AuthenticateDownload(
                token, repoName, revisionId,
                new TokenValidator(),
                SecretToken.Get());
        }

        static AuthToken GetTokenFromHeader(string header)
        {
            if (string.IsNullOrEmpty(header))
                return null;

            // The prefixes are case-sensitive and include the trailing space; e.g. "Bearer abc"
            // gives a bearer token "abc", while "bearer abc" or "Basic x" gives null.
            string authHeaderValue = header.Trim();

            if (authHeaderValue.StartsWith(BEARER))
            {
                return new AuthToken(
                    AuthToken.AuthType.Bearer,
                    header.Substring(BEARER.Length));
            }

            if (!authHeaderValue.StartsWith(API_KEY))
                return null;

            return new AuthToken(
                AuthToken.AuthType.ApiKey,
                header.Substring(API_KEY.Length));
        }

        const string AUTHORIZATION = "Authorization";
        const string BEARER = "Bearer ";
        const string API_KEY = "ApiKey ";
        const string EVERYBODY_SEID_DATA = "EVERY_USER_OR_GROUP";

        readonly IAuthenticatePlasticUser mAuthPlasticUser;
        readonly ApiKeyStorage mApiKeyStorage;
    }
}
