/*
 * Builds the three kinds of JWT the web API hands out. Each is signed with HMAC-SHA256 using the
 * ASCII bytes of the shared secret and carries the user id and SEID claims. Refresh tokens add a
 * jti holding the Guid kept in the token file and have no expiry. Access tokens last 15 minutes.
 * Download tokens last 15 seconds and are bound to one repository name and revision id.
 * TokenValidator reads back the same claim names and key, so both sides must change together.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Security.Claims;

using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    internal class TokenBuilder : ITokenBuilder
    {
        string ITokenBuilder.BuildRefreshToken(
            Guid id, int userId, string seid, string secretKey)
        {
            DateTime now = DateTime.UtcNow;

            List<Claim> claims = new List<Claim>();
            // The jti is the Guid that RefreshTokenStorage must still hold for a refresh to
            // succeed.
            claims.Add(new Claim(JwtRegisteredClaimNames.Jti, id.ToString()));
            claims.Add(new Claim(USER_ID_CLAIM, userId.ToString()));
            claims.Add(new Claim(SEID_CLAIM, seid));
            claims.Add(new Claim(
                JwtRegisteredClaimNames.Iat,
                ToUnixEpochDate(now).ToString(),
                ClaimValueTypes.Integer64));

            // No expires argument is given, so the token has no exp claim and stays usable until
            // its id is removed from the token file.
            JwtSecurityToken jwt = new JwtSecurityToken(
                issuer: null,
                audience: null,
                claims: claims,
                notBefore: now,
                signingCredentials:
                    new SigningCredentials(
                        GetSecurityKey(secretKey), SecurityAlgorithms.HmacSha256));

            return new JwtSecurityTokenHandler().WriteToken(jwt);
        }

        string ITokenBuilder.BuildAccessToken(
            int userId, string seid, string secretKey)
        {
            DateTime utcNow = DateTime.UtcNow;
            // The validator allows no clock skew, so a token issued at 10:00:00 UTC is rejected
            // from 10:15:00 on.
            DateTime expires = utcNow.AddMinutes(15);

            List<Claim> claims = new List<Claim>();
            claims.Add(new Claim(USER_ID_CLAIM, userId.ToString()));
            claims.Add(new Claim(SEID_CLAIM, seid));
            claims.Add(new Claim(
                JwtRegisteredClaimNames.Iat,
                ToUnixEpochDate(utcNow).ToString(),
                ClaimValueTypes.Integer64));
            claims.Add(new Claim(
                JwtRegisteredClaimNames.Exp,
                ToUnixEpochDate(expires).ToString(),
                ClaimValueTypes.Integer64));

            JwtSecurityToken jwt = new JwtSecurityToken(
                issuer: null,
                audience: null,
                claims: claims,
                notBefore: utcNow,
                expires: expires,
                signingCredentials:
                    new SigningCredentials(
                        GetSecurityKey(secretKey), SecurityAlgorithms.HmacSha256));

            return new JwtSecurityTokenHandler().WriteToken(jwt);
        }

        string ITokenBuilder.BuildDownloadToken(
            int userId,
            string seid,
            string repoName,
            int revisionId,
            string secretKey)
        {
            DateTime utcNow = DateTime.UtcNow;
            // The lifetime is 15 seconds. The token also names one repository and revision, so
            // ValidateDownloadToken rejects it for any other file.
            DateTime expires = utcNow.AddSeconds(15);

            List<Claim> claims = new List<Claim>();
            claims.Add(new Claim(USER_ID_CLAIM, userId.ToString()));
            claims.Add(new Claim(SEID_CLAIM, seid));
            claims.Add(new Claim(REPO_NAME_CLAIM, repoName));
            claims.Add(new Claim(REVISION_ID_CLAIM, revisionId.ToString()));
            claims.Add(new Claim(
                JwtRegisteredClaimNames.Iat,
                ToUnixEpochDate(utcNow).ToString(),
                ClaimValueTypes.Integer64));
            claims.Add(new Claim(
                JwtRegisteredClaimNames.Exp,
                ToUnixEpochDate(expires).ToString(),
                ClaimValueTypes.Integer64));

            JwtSecurityToken jwt = new JwtSecurityToken(
                issuer: null,
                audience: null,
                claims: claims,
                notBefore: utcNow,
                expires: expires,
                signingCredentials:
                    new SigningCredentials(
                        GetSecurityKey(secretKey), SecurityAlgorithms.HmacSha256));

            return new JwtSecurityTokenHandler().WriteToken(jwt);
        }

        internal static SecurityKey GetSecurityKey(string secretKey)
        {
            // ASCII encoding turns any non-ASCII character of the secret into '?'. The stored
            // secret is a Guid string, so all of its characters are ASCII.
            return new SymmetricSecurityKey(Encoding.ASCII.GetBytes(secretKey));
        }

        static long ToUnixEpochDate(DateTime utcDate)
        {
            // Whole seconds since the Unix epoch, rounded; e.g. 86400.6 seconds after the epoch
            // gives 86401.
            return (long)Math.Round((
                utcDate - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds);
        }

        static DateTimeOffset UnixBaseTime = new DateTimeOffset
            (1970, 1, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// These claim names are shared with TokenValidator; renaming one makes every token already
        /// issued fail validation.
        /// </summary>
        internal const string USER_ID_CLAIM = "id";
        internal const string SEID_CLAIM = "seid";
        internal const string REPO_NAME_CLAIM = "repoName";
        internal const string REVISION_ID_CLAIM = "revisionId";
    }
}
