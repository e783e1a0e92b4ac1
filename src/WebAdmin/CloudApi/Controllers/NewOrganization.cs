using Codice.CM.Server;
namespace WebAdmin.CloudApi.Controllers
{
/// <summary>
/// Thin entry point that forwards to the static organization creators; each call takes the numeric
/// id the caller chooses.
/// </summary>
public class NewOrganization : INewOrganization
{
void INewOrganization.CreateNew(
            uint id,
            string organizationName,
            string owner)
{
    CreateOrganization.WithId(id, organizationName, owner);
}
void INewOrganization.RegisterExisting(
            uint id,
            string organizationName)
{
    RegisterOrganization.WithId(id, organizationName);
}
void INewOrganization.AddFromDisk(
            uint id,
            string organizationName,
            string sourcePath)
{
    AddOrganization.WithId(id, organizationName, sourcePath);
}
}
}
