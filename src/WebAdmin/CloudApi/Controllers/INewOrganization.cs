/*
 * Adds an organization by id and name in one of three ways: created new with an owner, registered
 * as existing, or loaded from a disk path.
 */
namespace WebAdmin.CloudApi.Controllers
{
    public interface INewOrganization
    {
        void CreateNew(uint id, string organizationName, string owner);
        void RegisterExisting(uint id, string organizationName);
        void AddFromDisk(uint id, string organizationName, string sourcePath);
    }
}
