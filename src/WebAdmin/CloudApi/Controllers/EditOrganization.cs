/*
 * Applies an edit request to an existing organization. The status change runs first, and the
 * optional rename runs only if the status change succeeds. Results are ErrorResponse objects whose
 * Error is null on success.
 */
using Codice.CM.Server;
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;
namespace WebAdmin.CloudApi.Controllers
{
class EditOrganization : IEditOrganization
{
/// <summary>
/// A missing organization is reported before the request is looked at, and a null request changes
/// nothing and returns success. A status change that succeeds is not undone when the rename fails
/// afterwards.
/// </summary>
ErrorResponse IEditOrganization.Edit(
            string organization,
            EditOrganizationRequest request)
{
    if (!mOrganizationExists.Exists(organization))
        return new ErrorResponse(
            "OrganizationNotFound",
            $"Organization '{organization}' not found");

    if (request == null)
        return new ErrorResponse();

    ErrorResponse response = ChangeOrganizationStatus(organization, request.Status);

    if (response.Error != null)
        return response;

    return RenameOrganization(organization, request.NewName);
}
internal EditOrganization(
            IRenameOrganization renameOrganization,
            IOrganizationExists organizationExists,
            IChangeOrganizationStatus changeOrganizationStatus)
{
    mRenameOrganization = renameOrganization;
    mOrganizationExists = organizationExists;
    mChangeOrganizationStatus = changeOrganizationStatus;
}
/// <summary>
/// A blank new name means no rename and counts as success. A name already in use is refused before
/// Rename is called.
/// </summary>
ErrorResponse RenameOrganization(string organization, string newName)
{
    if (string.IsNullOrWhiteSpace(newName))
        return new ErrorResponse();

    if (mOrganizationExists.Exists(newName))
        return new ErrorResponse(
            "OrganizationAlreadyExists",
            $"Organization '{newName}' already exists");

    mRenameOrganization.Rename(organization, newName);

    return new ErrorResponse();
}
/// <summary>
/// Passes an empty string as the current status and wraps any failure message from TryChangeStatus
/// under the ApiError code.
/// </summary>
ErrorResponse ChangeOrganizationStatus(string organization, string status)
{
    string errorMessage;

    if (!mChangeOrganizationStatus.TryChangeStatus(
            organization, string.Empty, status, out errorMessage))
    {
        return new ErrorResponse
        {
            Error = new ErrorResponse.ErrorFields
            {
                ErrorCode = "ApiError",
                Message = errorMessage
            }
        };
    }

    return new ErrorResponse();
}
        private readonly IRenameOrganization mRenameOrganization;
        private readonly IOrganizationExists mOrganizationExists;
        private readonly IChangeOrganizationStatus mChangeOrganizationStatus;
}
}
