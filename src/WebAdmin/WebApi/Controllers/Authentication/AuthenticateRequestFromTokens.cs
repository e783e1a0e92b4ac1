/*
 * Holds the token rules apart from HTTP, taking validator, builder, storage paths and secret as
 * arguments. Access and download checks defer wholly to the validator. Refresh chains four gates,
 * each returning null on failure: a valid signature, a token id still present in the token file, a
 * stored user, and a fresh login with that user's stored password.
 */
using System;

using WebAdmin.WebApi.Controllers.Authentication.Storage;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    static class AuthenticateRequestFromTokens
    {
        internal static UserToken Authenticate(
            string accessToken,
            ITokenValidator tokenValidator,
            string secretKey)
        {
            return tokenValidator.ValidateAccessToken(accessToken, secretKey);
        }

        internal static UserToken AuthenticateDownload(
            string token,
            string repoName,
            int revisionId,
            ITokenValidator tokenValidator,
            string secretKey)
        {
            return tokenValidator.ValidateDownloadToken(
                token, repoName, revisionId, secretKey);
        }

        internal static string Refresh(
            string refreshToken,
            ITokenValidator tokenValidator,
            ITokenBuilder tokenBuilder,
            IAuthenticatePlasticUser authPlasticUser,
            string usersFile,
            string tokensFilePath,
            string secretKey)
        {
            Guid tokenGuid;
            UserToken user = tokenValidator.ValidateRefreshToken(
                refreshToken, secretKey, out tokenGuid);

            if ((user == null))
                return null;

            if (!RefreshTokenStorage.ExistToken(tokenGuid, tokensFilePath))
                return null;

            StoreAuthenticatedUser.Data authUser =
                StoreAuthenticatedUser.GetUserById(user.UserId, usersFile);

            if (authUser == null)
                return null;

            string seid;
            // Re-checking the stored credentials means a rejected password stops refresh. The
            // failure also drops every refresh token of that user, so later attempts fail at the
            // token file step.
            if (!authPlasticUser.IsValidUserPassword(
                    authUser.Name, authUser.PlainPassword, out seid))
            {
                RefreshTokenStorage.RemoveUserTokens(
                    user.UserId, tokensFilePath);
                return null;
            }

            return tokenBuilder.BuildAccessToken(user.UserId, user.Seid, secretKey);
        }
    }
}
