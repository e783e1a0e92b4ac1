/*
 * Names the cookie authentication scheme in one shared constant.
 */
namespace WebAdmin
{
    public static class AuthenticationScheme
    {
        public const string Name = "CodiceCookieAuthenticationScheme";
    }
}
