/*
 * Erases an organization given a confirmation string and returns an ErrorResponse.
 */
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IEraseOrganization
    {
        ErrorResponse Erase(string organization, string confirm);
    }
}
