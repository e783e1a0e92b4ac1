/*
 * Adapts a CloudProvider to ICloudSEIDProvider so that user and group management can go through
 * the interface. Every interface method forwards its arguments unchanged to the wrapped provider
 * and adds no checks of its own.
 */
using Codice.CM.Server;
using Codice.CM.Server.CloudProvider;
namespace WebAdmin.CloudApi.Controllers
{
public class CloudSEIDProvider : ICloudSEIDProvider
{
/// <summary>
/// Returns null instead of throwing when the given provider is not a CloudProvider, including when
/// it is null, so callers must check the result.
/// </summary>
public static CloudSEIDProvider FromSEIDProvider(ISEIDProvider seidProvider)
{
    CloudProvider cloudProvider = seidProvider as CloudProvider;
    if (cloudProvider == null)
        return null;

    return new CloudSEIDProvider(cloudProvider);
}
/// <summary>
/// Private, so instances only come from FromSEIDProvider and always wrap a non-null CloudProvider.
/// </summary>
private CloudSEIDProvider(CloudProvider actualProvider)
{
    mActualProvider = actualProvider;
}
void ICloudSEIDProvider.CreateUser(string user, string password)
{
    mActualProvider.CreateUser(user, password);
}
void ICloudSEIDProvider.UpdatePassword(string user, string password)
{
    mActualProvider.UpdatePassword(user, password);
}
void ICloudSEIDProvider.DeleteUser(string user)
{
    mActualProvider.DeleteUser(user);
}
void ICloudSEIDProvider.CreateGroup(string group)
{
    mActualProvider.CreateGroup(group);
}
void ICloudSEIDProvider.DeleteGroup(string group)
{
    mActualProvider.DeleteGroup(group);
}
void ICloudSEIDProvider.RenameGroup(
    string oldName,
    string newName
)
{
    mActualProvider.RenameGroup(oldName, newName);
}
void ICloudSEIDProvider.AddUserToGroup(
    string group,
    string userToAdd
)
{
    mActualProvider.AddUserToGroup(group, userToAdd);
}
void ICloudSEIDProvider.RemoveUserFromGroup(
    string group,
    string userToRemove
)
{
    mActualProvider.RemoveUserFromGroup(group, userToRemove);
}
void ICloudSEIDProvider.AddGroupToGroup(
    string group,
    string groupToAdd
)
{
    mActualProvider.AddGroupToGroup(group, groupToAdd);
}
void ICloudSEIDProvider.RemoveGroupFromGroup(
    string group,
    string groupToRemove
)
{
    mActualProvider.RemoveGroupFromGroup(group, groupToRemove);
}
        private readonly CloudProvider mActualProvider;
}
}
