/*
 * Checks a user and password, returning the bool result plus a seid string.
 */
namespace WebAdmin.WebApi.Controllers
{
    public interface IAuthenticatePlasticUser
    {
        bool IsValidUserPassword(
            string user,
            string password,
            out string seid);
    }
}
