/*
 * Handles sign-in and tokens for the web API. It checks a user name and password, issues access
 * and refresh tokens signed with SecretToken.Get(), renews an access token from a refresh token,
 * issues download tokens and drops refresh tokens on logout. Login records each refresh token's
 * Guid in the file at RefreshTokenStorage.GetTokensFilePath(), and Logout removes that Guid from
 * the same file. Credentials are checked by IsValidLoginData, which also yields the seid that each
 * token carries.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Controllers.Authentication.Storage;

namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class LoginController : Controller
    {
        public LoginController(
            IUsersQuery usersQuery,
            IAuthenticatePlasticUser authenticatePlasticUser,
            IAuthenticateRequest authenticateRequest)
        {
            mUsersQuery = usersQuery;
            mAuthenticatePlasticUser = authenticatePlasticUser;
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Response shape returned by GetCurrentUser.
        /// </summary>
        public class UserProfile
        {
            public string Name { get; set; }
        }

        [HttpGet]
        public IActionResult GetCurrentUser()
        {
            try
            {
                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                    return Errors.BuildInvalidApiTokenError();

                // The name is looked up from the seid carried in the caller's token.
                return Json(new UserProfile { Name = mUsersQuery.GetName(new SEID(user.Seid)) });
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        public class Data
        {
            /// <summary>
            /// These Required attributes only affect model validation; the actions in this class
            /// never read ModelState, so credentials are judged by IsValidLoginData alone.
            /// </summary>
            [Required]
            public string User { get; set; }

            [Required]
            public string Password { get; set; }
        }

        [HttpPost]
        public IActionResult AccessToken([FromBody] Data loginData)
        {
            try
            {
                string seid;

                // A null body and wrong credentials both answer the same 401 message.
                if (!IsValidLoginData(
                    mAuthenticatePlasticUser, loginData, out seid))
                    return Errors.BuildInvalidCredentials();

                ITokenBuilder generator = new TokenBuilder();
                // Issues only an access token; no refresh token is built and nothing is stored.
                string accessToken = generator.BuildAccessToken(
                    1,
                    seid,
                    SecretToken.Get());

                return Json(accessToken);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpPost]
        public IActionResult Login([FromBody] Data loginData)
        {
            try
            {
                string seid;

                if (!IsValidLoginData(
                    mAuthenticatePlasticUser, loginData, out seid))
                    return Errors.BuildInvalidCredentials();

                // Store returns the user id that both tokens embed.
                int userId = StoreAuthenticatedUser.Store(
                    loginData.User, loginData.Password);

                ITokenBuilder generator = new TokenBuilder();

                Tokens loginTokens = new Tokens();

                // Each login gets a new Guid, which goes into the refresh token and into the
                // tokens file, so Logout can later remove the token by that Guid.
                Guid refreshTokenGuid = Guid.NewGuid();

                loginTokens.RefreshToken = generator.BuildRefreshToken(
                    refreshTokenGuid, userId, seid, SecretToken.Get());

                loginTokens.AccessToken = generator.BuildAccessToken(
                    userId, seid, SecretToken.Get());

                // Stored after both tokens are built; if storing throws, the catch answers an
                // error and no tokens are sent.
                RefreshTokenStorage.StoreToken(userId,
                    refreshTokenGuid, RefreshTokenStorage.GetTokensFilePath());

                return Ok(loginTokens);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpPost]
        public IActionResult RefreshToken([FromBody] Tokens tokens)
        {
            try
            {
                // A null or empty result means the refresh token was rejected and gives 401; on
                // success the same object is echoed back with only AccessToken replaced.
                string newAccessToken =
                    mAuthenticateRequest.RefreshToken(tokens.RefreshToken);

                if (string.IsNullOrEmpty(newAccessToken))
                    return Errors.BuildInvalidApiTokenError();

                tokens.AccessToken = newAccessToken;
                return Ok(tokens);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpPost]
        public IActionResult GetDownloadToken(
            string repoName,
            int revisionId)
        {
            UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

            // Answers a bare 401 with no error body.
            if (user == null)
                return Unauthorized();

            ITokenBuilder tokenBuilder = new TokenBuilder();
            // The token carries the user id, the seid, the repository name as received and the
            // revision id.
            string downloadToken = tokenBuilder.BuildDownloadToken(
                user.UserId,
                user.Seid,
                repoName,
                revisionId,
                SecretToken.Get());

            return Ok(downloadToken);
        }

        [HttpPost]
        public IActionResult Logout([FromBody] Tokens tokens)
        {
            try
            {
                // Logout first requires a valid access token in the request.
                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                    return Errors.BuildInvalidApiTokenError();

                ITokenValidator tokenValidator = new TokenValidator();
                Guid refreshTokenGuid;
                UserToken userToken = tokenValidator.ValidateRefreshToken(
                    tokens.RefreshToken,
                    SecretToken.Get(),
                    out refreshTokenGuid);

                // A refresh token that fails validation still answers 200, so logout succeeds even
                // when there is nothing to remove.
                if (userToken == null)
                    return Ok();

                // Removes the entry by the Guid read out of the refresh token.
                RefreshTokenStorage.RemoveToken(
                    refreshTokenGuid,
                    RefreshTokenStorage.GetTokensFilePath());

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Request and response body for Login, RefreshToken and Logout; the public fields are what
        /// gets serialized.
        /// </summary>
        public class Tokens
        {
            public string AccessToken;
            public string RefreshToken;
        }

        static bool IsValidLoginData(
            IAuthenticatePlasticUser authenticatePlasticUser,
            Data loginData,
            out string seid)
        {
            // seid is set first, so it is null whenever the method returns false because loginData
            // is null.
            seid = null;

            if (loginData == null)
                return false;

            return authenticatePlasticUser.IsValidUserPassword(
                loginData.User,
                loginData.Password,
                out seid);
        }

        readonly IAuthenticatePlasticUser mAuthenticatePlasticUser;
        readonly IAuthenticateRequest mAuthenticateRequest;
        readonly IUsersQuery mUsersQuery;
    }
}
