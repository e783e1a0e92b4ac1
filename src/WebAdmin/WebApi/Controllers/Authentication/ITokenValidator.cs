/*
 * Checks each of the three token kinds against a secret key and yields a UserToken; refresh
 * validation also returns the token's Guid, and download validation also takes a repository name
 * and revision id.
 */
namespace WebAdmin.WebApi.Controllers.Authentication
{
    public interface ITokenValidator
    {
        UserToken ValidateAccessToken(string token, string secretKey);

        UserToken ValidateRefreshToken(
            string token, string secretKey, out System.Guid tokenGuid);

        UserToken ValidateDownloadToken(
            string token,
            string repoName,
            int revisionId,
            string secretKey);
    }
}
