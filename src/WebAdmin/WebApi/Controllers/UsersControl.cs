/*
 * Reads and updates user profiles, each stored in a file keyed by a session id, together with the
 * shared profile template. TryPatchUserProfile reads the template and the user's current profile
 * from disk, merges the patch through ConfigMerger, and writes the result back only if the merge
 * succeeds.
 */
namespace WebAdmin.WebApi.Controllers
{
    using System.Collections.Generic;

    using WebAdmin.WebApi.Controllers.Config;
    using WebAdmin.WebApi.Controllers.Profile;
    using WebAdmin.WebApi.Controllers.Template;

    internal static class UsersControl
    {
        internal static List<ConfigEntry> GetUserProfile(string seidId)
        {
            string path = UserProfileStorage.GetFilePath(seidId);
            return UserProfileStorage.Load(path);
        }

        internal static List<TemplateEntry> GetProfileTemplate()
        {
            string path = ProfileTemplateStorage.GetFilePath();
            return ProfileTemplateStorage.Load(path);
        }

        /// <summary>
        /// Both files are read again on every call. When TryMergeConfig returns false, nothing is
        /// saved and the method returns false. The out value is whatever ConfigMerger left in it.
        /// </summary>
        internal static bool TryPatchUserProfile(
            string seidId,
            List<ConfigEntry> userProfilePatch,
            out List<ConfigEntry> resultUserProfile)
        {
            var profileTemplate = GetProfileTemplate();
            var userProfile = GetUserProfile(seidId);

            if (!ConfigMerger.TryMergeConfig(
                    profileTemplate,
                    userProfile,
                    userProfilePatch,
                    out resultUserProfile))
            {
                return false;
            }

            SaveUserProfile(seidId, resultUserProfile);
            return true;
        }

        static void SaveUserProfile(string seidId, List<ConfigEntry> userProfile)
        {
            string path = UserProfileStorage.GetFilePath(seidId);
            UserProfileStorage.Save(userProfile, path);
        }
    }
}
