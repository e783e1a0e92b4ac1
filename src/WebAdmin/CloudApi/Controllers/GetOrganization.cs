/*
 * Answers an organization info request by pairing the given name with the id that Organizations
 * resolves for it.
 */
using Codice.CM.Server;
using WebAdmin.CloudApi.Models.Responses;
namespace WebAdmin.CloudApi.Controllers
{
public class GetOrganization : IGetOrganizationInfo
{
OrganizationInfoResponse IGetOrganizationInfo.Get(string organizationName)
{
    return new OrganizationInfoResponse
    {
        Id = Organizations.GetOrganizationIdFromName(Organizations.Get(), organizationName),
        Name = organizationName
    };
}
}
}
