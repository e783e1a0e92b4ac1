/*
 * Fetches information about an organization by its name.
 */
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IGetOrganizationInfo
    {
        OrganizationInfoResponse Get(string organizationName);
    }
}
