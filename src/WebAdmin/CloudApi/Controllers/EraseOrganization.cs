/*
 * Erases an organization through a fixed order of checks and steps. The organization must exist,
 * the confirmation must repeat its name exactly, and its status must be disabled or deleting. It
 * is then moved to deleting. Its stored data is erased when the server configuration allows it,
 * and finally it is removed from the organization list.
 */
using Codice.CM.Server;
using WebAdmin.CloudApi.Models.Responses;
namespace WebAdmin.CloudApi.Controllers
{
using Codice.CM.Data;
using Codice.LogWrapper;
class EraseOrganization : IEraseOrganization
{
ErrorResponse IEraseOrganization.Erase(string organization, string confirm)
{
    if (!mOrganizationExists.Exists(organization))
        return new ErrorResponse(
            "OrganizationNotFound",
            $"Organization '{organization}' not found.");

    if (confirm != organization)
        return new ErrorResponse(
            "InvalidInput",
            "Missing confirmation.");

    string status = mGetOrganizationStatus.GetStatus(organization);

    if (status != ORG_DISABLED &&
        status != ORG_DELETING)
    {
        return new ErrorResponse(
            "Forbidden",
            "Organization status isn't 'disabled' or 'deleting'.");
    }

    string errorMessage;

    // Passes the status just read as the current one, so an organization already in deleting is
    // set to deleting again.
    if (!mChangeOrganizationStatus.TryChangeStatus(organization, status, ORG_DELETING, out errorMessage))
    {
        return new ErrorResponse(
            "ApiError",
            errorMessage);
    }

    // The id is used only in the log messages.
    uint id = mGetOrganizationId.GetOrganizationId(organization);

    if (ServerConf.Get().EnableDeleteOrganizationData())
    {
        mLog.InfoFormat("The data of the organization '{0}' ({1}) is going to be deleted.", organization, id);

        // An exception here leaves the organization in deleting status and still listed, because
        // the Delete call below is not reached.
        Datalayer.Fs().EraseCloudOrganization(organization);
    }

    mDeleteOrganization.Delete(organization);

    mLog.InfoFormat("The organization '{0}' ({1})  was deleted from the list of available organizations.",
        organization, id);

    return new ErrorResponse();
}
internal EraseOrganization(
            IGetOrganizationId getOrganizationId,
            IOrganizationExists organizationExists,
            IGetOrganizationStatus getOrganizationStatus,
            IChangeOrganizationStatus changeOrganizationStatus,
            IDeleteOrganization deleteOrganization)
{
    mGetOrganizationId = getOrganizationId;
    mOrganizationExists = organizationExists;
    mGetOrganizationStatus = getOrganizationStatus;
    mChangeOrganizationStatus = changeOrganizationStatus;
    mDeleteOrganization = deleteOrganization;
}
        private readonly IGetOrganizationId mGetOrganizationId;
        private readonly IOrganizationExists mOrganizationExists;
        private readonly IGetOrganizationStatus mGetOrganizationStatus;
        private readonly IChangeOrganizationStatus mChangeOrganizationStatus;
        private readonly IDeleteOrganization mDeleteOrganization;
        /// <summary>
        /// Status values compared with the results of GetStatus. The comparison is exact, so the
        /// same word in other letter case counts as a different status.
        /// </summary>
        private const string ORG_DISABLED = "disabled";
        private const string ORG_DELETING = "deleting";
        private static readonly ILog mLog = LogManager.GetLogger("EraseOrganization");
}
}
