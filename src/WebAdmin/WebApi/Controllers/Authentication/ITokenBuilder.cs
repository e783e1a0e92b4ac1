/*
 * Declares the builder of the three token strings the web API issues: refresh tokens tied to a
 * Guid, access tokens, and download tokens bound to a repository name and revision id.
 */
using System;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    public interface ITokenBuilder
    {
        string BuildRefreshToken(
            Guid id, int userId, string seid, string secretKey);
        string BuildAccessToken(int userId, string seid, string secretKey);
        string BuildDownloadToken(
            int userId,
            string seid,
            string repoName,
            int revisionId,
            string secretKey);
    }
}
