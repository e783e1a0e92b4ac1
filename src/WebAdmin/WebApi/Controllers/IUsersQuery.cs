/*
 * Gives the user name string for a SEID.
 */
using Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers
{
    public interface IUsersQuery
    {
        string GetName(SEID seid);
    }
}
