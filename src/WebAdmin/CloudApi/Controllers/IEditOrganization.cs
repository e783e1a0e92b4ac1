/*
 * Edits an organization from a request and answers with an ErrorResponse.
 */
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IEditOrganization
    {
        ErrorResponse Edit(string organization, EditOrganizationRequest request);
    }
}
