/*
 * Outcome of a successful authentication: the numeric user id and the SEID text.
 */
namespace WebAdmin.WebApi.Controllers.Authentication
{
    public class UserToken
    {
        public readonly int UserId;
        public readonly string Seid;

        public UserToken(int userId, string seid)
        {
            UserId = userId;
            Seid = seid;
        }
    }
}
