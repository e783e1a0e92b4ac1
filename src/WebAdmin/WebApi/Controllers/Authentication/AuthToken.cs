/*
 * Pairs an authorization scheme, bearer or API key, with the credential text that followed it in
 * the request header.
 */
namespace WebAdmin.WebApi.Controllers.Authentication
{
    class AuthToken
    {
        internal enum AuthType
        {
            Bearer = 0,
            ApiKey = 1
        }

        internal readonly AuthType Type;
        internal readonly string Token;

        internal AuthToken(AuthType type, string token)
        {
            Type = type;
            Token = token;
        }
    }
}
