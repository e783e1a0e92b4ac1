/*
 * Turns an HTTP request or a download token into a UserToken, and turns a refresh token string
 * into another token string.
 */
using Microsoft.AspNetCore.Http;

using WebAdmin.WebApi.Controllers.Authentication;

namespace WebAdmin.WebApi.Controllers
{
    public interface IAuthenticateRequest
    {
        UserToken Authenticate(HttpContext context);

        UserToken AuthenticateDownload(
            string repoName, int revisionId, string token);

        string RefreshToken(string refreshToken);
    }
}
