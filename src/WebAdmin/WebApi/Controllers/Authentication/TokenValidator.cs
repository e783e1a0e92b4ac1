/*
 * Checks the JWTs made by TokenBuilder and turns their claims back into a UserToken. Every check
 * verifies the HMAC signature against the secret. Access and download tokens must also carry an
 * expiry and be inside their lifetime with zero clock skew, while refresh tokens skip the lifetime
 * checks. Any failure, from a bad signature to a missing or non-numeric claim, is caught and
 * returned as null, so callers only test for null.
 */
using System;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using System.Collections.Generic;

using Microsoft.IdentityModel.Tokens;

using Codice.LogWrapper;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    internal class TokenValidator : ITokenValidator
    {
        UserToken ITokenValidator.ValidateAccessToken(
            string token, string secretKey)
        {
            try
            {
                IEnumerable<Claim> claims = GetTokenClaims(token, secretKey, true);

                string userId = GetClaimValue(claims, TokenBuilder.USER_ID_CLAIM);
                string seid = GetClaimValue(claims, TokenBuilder.SEID_CLAIM);

                // A missing id claim makes int.Parse throw, and the catch below turns that into
                // null.
                return new UserToken(int.Parse(userId), seid);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Error validating access token: {0}", ex.Message);
                return null;
            }
        }

        UserToken ITokenValidator.ValidateRefreshToken(
            string token, string secretKey, out Guid tokenGuid)
        {
            try
            {
                IEnumerable<Claim> claims = GetTokenClaims(token, secretKey, false);

                // A missing or malformed jti makes the Guid constructor throw, which ends in the
                // catch.
                tokenGuid = new Guid(GetClaimValue(claims, JwtRegisteredClaimNames.Jti));
                string userId = GetClaimValue(claims, TokenBuilder.USER_ID_CLAIM);
                string seid = GetClaimValue(claims, TokenBuilder.SEID_CLAIM);

                return new UserToken(int.Parse(userId), seid);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error validating refresh token: {0}", ex.Message);
                mLog.DebugFormat("Stacktrace: {0}", ex.StackTrace);
                // Out parameters must be assigned on every path, so the failure path sets
                // Guid.Empty.
                tokenGuid = Guid.Empty;
                return null;
            }
        }

        UserToken ITokenValidator.ValidateDownloadToken(
            string token,
            string repoName,
            int revisionId,
            string secretKey)
        {
            try
            {
                IEnumerable<Claim> claims = GetTokenClaims(token, secretKey, true);

                string tokenRepoName = GetClaimValue(claims, TokenBuilder.REPO_NAME_CLAIM);
                string tokenRevId = GetClaimValue(claims, TokenBuilder.REVISION_ID_CLAIM);

                // Repository names are compared ordinally and case-sensitively, so a token for
                // "Repo" does not open "repo".
                if (tokenRepoName != repoName)
                    return null;

                // E.g. a token issued for revision 42 but presented with revision 43 returns null
                // before the user claims are read.
                if (int.Parse(tokenRevId) != revisionId)
                    return null;

                string userId = GetClaimValue(claims, TokenBuilder.USER_ID_CLAIM);
                string seid = GetClaimValue(claims, TokenBuilder.SEID_CLAIM);

                return new UserToken(int.Parse(userId), seid);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Error validating download token: {0}", ex.Message);
                return null;
            }
        }

        static IEnumerable<Claim> GetTokenClaims(string token, string settings, bool bValidateExpiration)
        {
            TokenValidationParameters validationParams = BuildValidationParameters(
                settings, bValidateExpiration);

            SecurityToken validatedToken;
            JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
            // ValidateToken throws when any configured check fails, so reaching the claims means
            // the token passed.
            return handler.ValidateToken(token, validationParams, out validatedToken).Claims;
        }

        static string GetClaimValue(IEnumerable<Claim> claims, string claimType)
        {
            // Returns the first claim of the requested type, or null when none matches.
            foreach (Claim claim in claims)
            {
                if (claim.Type == claimType)
                    return claim.Value;
            }

            return null;
        }

        static TokenValidationParameters BuildValidationParameters(
            string settings, bool bValidateExpiration)
        {
            var parameters = new TokenValidationParameters();
            parameters.IssuerSigningKey =
                TokenBuilder.GetSecurityKey(settings);
            parameters.RequireSignedTokens = true;
            // Both flags follow the argument, so refresh tokens, which are built without exp, pass
            // here.
            parameters.RequireExpirationTime = bValidateExpiration;
            parameters.ValidateLifetime = bValidateExpiration;
            parameters.ValidateAudience = false;
            parameters.ValidateIssuer = false;
            // With no tolerance, a token is rejected the moment its exp passes and before its nbf.
            parameters.ClockSkew = TimeSpan.FromSeconds(0);
            return parameters;
        }

        static readonly ILog mLog = LogManager.GetLogger("TokenValidator");
    }
}
