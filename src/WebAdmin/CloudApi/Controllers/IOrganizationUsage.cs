/*
 * Reports organization usage in three forms: one organization limited to the chosen UsageFields, a
 * summary across a list of organizations, or one organization grouped by repository.
 */
using System.Collections.Generic;

using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IOrganizationUsage
    {
        CalculateOrganizationsUsageResponse.OrganizationUsage Get(string organization,
            UsageFields.Values fields);
        CalculateOrganizationsUsageSummaryResponse GetSummary(List<string> organizations);
        OrganizationUsageResponse GroupedByRepo(string organization);
    }
}
