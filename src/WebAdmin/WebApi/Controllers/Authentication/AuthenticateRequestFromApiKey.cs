/*
 * Looks the API key up in the user key store. Unknown keys give null, and known ones give a
 * UserToken with id 1 and the stored User as its SEID.
 */
using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    public static class AuthenticateRequestFromApiKey
    {
        public static UserToken Authenticate(
            string apiKey,
            ApiKeyStorage apiKeyStorage)
        {
            UserApiKey key = apiKeyStorage.User.Get(apiKey);

            if (key == null)
                return null;

            return new UserToken(1, key.User);
        }
    }
}
