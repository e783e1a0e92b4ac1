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
    // Authenticated by the cloud token, as web UI calls are by the web layer, so the owner's
    // rights are set without a login check of the owner.
    PlasticPipe.Server.CallLog.StartWebUiMethod("127.0.0.1");
    try
    {
        CreateOrganization.WithId(id, organizationName, owner);
    }
    finally
    {
        PlasticPipe.Server.CallLog.EndMethod(0, "local", 0, 0, 0, 0, 0, 0);
    }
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
