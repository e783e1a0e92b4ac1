/*
 * Manages the users and groups of one organization's authentication provider: creating and
 * deleting them, changing passwords, renaming and nesting groups, and setting user membership.
 */
namespace WebAdmin.CloudApi.Controllers
{
    public interface ICloudSEIDProvider
    {
        void CreateUser(string user, string password);
        void UpdatePassword(string user, string password);
        void DeleteUser(string user);
        void CreateGroup(string group);
        void DeleteGroup(string group);
        void RenameGroup(string oldName, string newName);
        void AddGroupToGroup(string group, string groupToAdd);
        void RemoveGroupFromGroup(string group, string groupToRemove);
        void AddUserToGroup(string group, string userToAdd);
        void RemoveUserFromGroup(string group, string userToRemove);
    }

    /// <summary>
    /// Maps an organization name to its provider instance.
    /// </summary>
    public interface ICloudSEIDProviderFactory
    {
        ICloudSEIDProvider GetAuthProvider(string organization);
    }
}
