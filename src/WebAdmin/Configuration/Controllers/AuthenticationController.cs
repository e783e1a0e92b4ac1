/*
 * Serves the admin pages that show and change how the server authenticates users, reading the
 * working mode from the server config file on each request. In UPWorkingMode it edits the users
 * and groups files, whose paths the constructor resolves and every user and group action passes to
 * AuthConfiguration. Form posts that fail validation or throw re-render the same view with the
 * error in ModelState. Actions that end in a redirect instead store the message with
 * AddErrorForRedirect, and Index or EditGroup show it through AddModelErrorFromRedirection. LDAP
 * settings are saved to the server config, while connection tests and new token secrets are
 * answered as JSON for script callers.
 */
using System;
using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.CM.Server;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebAdmin.Configuration.Controllers.Authentication;
using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user and is routed under the Configuration area.
    /// </summary>
    [AreaAttribute("Configuration")]
    [Authorize]
    public class AuthenticationController : Controller
    {
        /// <summary>
        /// ASP.NET Core creates a controller for each request by default, so both paths are
        /// resolved again from ServerPath on every request rather than cached across requests.
        /// </summary>
        public AuthenticationController()
        {
            mUsersFile = ConfigurationFiles.GetUpUsersFilePath();
            mGroupsFile = ConfigurationFiles.GetUpGroupsFilePath();
        }

        /// <summary>
        /// The server config is loaded on every call, so a mode just written by ChangeAuthmode is
        /// picked up after its redirect here. Each mode has its own view; only UPWorkingMode and
        /// LDAPWorkingMode pass a model, and a mode outside the five listed cases throws.
        /// </summary>
        public IActionResult Index()
        {
            ServerConfigData serverConfigData = ServerConfigDataFile.Load(
                ConfigurationFiles.GetServerConfFilePath());

            switch (AuthConfiguration.GetSeidWorkingMode(serverConfigData.WorkingMode))
            {
                case SEIDWorkingMode.UPWorkingMode:
                    // Runs before GetUpConfiguration reads the two files.
                    AuthConfiguration.EnsureFilesExist(mUsersFile, mGroupsFile);
                    // Picks up an error left in TempData by a redirecting action such as
                    // RemoveUser or RemoveGroup, so it appears on this page.
                    AddModelErrorFromRedirection();
                    return View("UPWorkingMode", AuthConfiguration.GetUpConfiguration(mUsersFile, mGroupsFile));
                case SEIDWorkingMode.LDAPWorkingMode:
                    return View("LDAPWorkingMode", AuthConfiguration.GetLdapConfiguration(serverConfigData));
                case SEIDWorkingMode.ADWorkingMode:
                    return View("ADWorkingMode");
                case SEIDWorkingMode.NameWorkingMode:
                    return View("NameWorkingMode");
                case SEIDWorkingMode.NameIDWorkingMode:
                    return View("NameIDWorkingMode");
                default:
                    throw new Exception(string.Format("Not supported working mode {0}", serverConfigData.WorkingMode));
            }
        }

        /// <summary>
        /// Pre-selects the current working mode in the form; the POST below writes the chosen one.
        /// </summary>
        public IActionResult ChangeAuthMode()
        {
            ServerConfigData serverConfigData = ServerConfigDataFile.Load(
                ConfigurationFiles.GetServerConfFilePath());

            ChangeAuthModeViewModel model = new ChangeAuthModeViewModel();
            model.Mode = AuthConfiguration.GetSeidWorkingMode(serverConfigData.WorkingMode);
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult ChangeAuthmode(ChangeAuthModeViewModel model)
        {
            ServerConfigData serverConfigData = ServerConfigDataFile.Load(
                ConfigurationFiles.GetServerConfFilePath());

            // The enum name is stored as the WorkingMode string, which Index passes to
            // GetSeidWorkingMode after the redirect.
            serverConfigData.WorkingMode = model.Mode.ToString();
            ServerConfigDataFile.Save(ConfigurationFiles.GetServerConfFilePath(), serverConfigData);
            return this.RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SaveLdapSettings(LdapConfigurationModel model)
        {
            // Every outcome re-renders LDAPWorkingMode with the posted model instead of
            // redirecting, so the entered values stay in the form; a save failure shows the
            // exception message as a model-level error.
            if (!ModelState.IsValid)
                return View("LDAPWorkingMode", model);

            try
            {
                AuthConfiguration.SaveLdapConfiguration(model, ConfigurationFiles.GetServerConfFilePath());
                return View("LDAPWorkingMode", model);
            }
            catch (Exception e)
            {
                ModelState.AddModelError(string.Empty, e.Message);
                return View("LDAPWorkingMode", model);
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult TestConnection(LdapConfigurationModel model)
        {
            // An invalid model answers with a bare false, while the other paths answer with an
            // object whose success flag tells whether TestConnection returned without throwing,
            // plus the exception message on failure.
            if (!ModelState.IsValid)
                return Json(false);

            try
            {
                LdapParameters ldapParameters = AuthConfiguration.BuildLdapParameters(model);

                Codice.CM.Server.LdapProvider.ActiveDirectoryConnector.TestConnection(ldapParameters);
                return Json(new { success = true});
            }
            catch (Exception e)
            {
                return Json(new { success = false, message = e.Message });
            }
        }

        [HttpPost]
        public IActionResult GenerateLdapToken()
        {
            // The key from CreateSecretKey is returned as JSON under the name secret for the page
            // to use.
            string secret = SecurityManager.Tokens.LdapTokensV1.CreateSecretKey();
            return Json(new { secret = secret });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult AddUser(AddUserModel model)
        {
            // Validation or AddUser failure shows the add-user form again with the error; only a
            // successful add redirects to Index.
            if (!ModelState.IsValid)
                return View("UpAddUser", model);

            try
            {
                AuthConfiguration.AddUser(
                    model.Name,
                    model.Password,
                    mUsersFile);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("UpAddUser", model);
            }

            return this.RedirectToAction("Index");
        }

        /// <summary>
        /// An unknown name sends the browser back to Index. OldName and NewName both start as the
        /// current name, so RenameUser finds the user by OldName and ResetPassword uses OldName as
        /// the key.
        /// </summary>
        public IActionResult EditUser(string name)
        {
            if (!AuthConfiguration.ExistsUser(name, mUsersFile))
                return this.RedirectToAction("Index");

            EditUserModel model = new EditUserModel();
            model.OldName = name;
            model.NewName = name;
            return View("UpEditUser", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult RenameUser(EditUserModel model)
        {
            if (!ModelState.IsValid)
                return View("UpEditUser", model);

            try
            {
                // Receives the groups file as well as the users file, unlike ChangeUserPassword.
                AuthConfiguration.RenameUser(
                    model.OldName,
                    model.NewName,
                    mUsersFile,
                    mGroupsFile);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("UpEditUser", model);
            }
            return this.RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult ResetPassword(EditUserModel model)
        {
            if (!ModelState.IsValid)
                return View("UpEditUser", model);

            // An empty password is refused here before ChangeUserPassword is called, even when
            // model validation passed.
            if (string.IsNullOrEmpty(model.Password))
            {
                ModelState.AddModelError("", "Password cannot be empty.");
                return View("UpEditUser", model);
            }

            try
            {
                AuthConfiguration.ChangeUserPassword(
                    model.OldName,
                    model.Password,
                    mUsersFile);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("UpEditUser", model);
            }
            return this.RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult RemoveUser(string name)
        {
            // A missing user is skipped without an error. A failed delete cannot use ModelState
            // because the response is a redirect, so the message goes through TempData and Index
            // shows it.
            if (!AuthConfiguration.ExistsUser(name, mUsersFile))
                return this.RedirectToAction("Index");

            try
            {
                AuthConfiguration.DeleteUser(
                    name,
                    mUsersFile,
                    mGroupsFile);
            }
            catch (Exception ex)
            {
                AddErrorForRedirect(ex.Message);
            }
            return this.RedirectToAction("Index");
        }

        public IActionResult AddGroup()
        {
            return View("UpAddGroup");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult AddGroup(AddGroupModel model)
        {
            if (!ModelState.IsValid)
                return View("UpAddGroup", model);

            try
            {
                AuthConfiguration.AddGroup(model.Name, mGroupsFile);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("UpAddGroup", model);
            }
            return this.RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult RenameGroup(EditGroupModel renameModel)
        {
            // On failure the browser returns to the edit page of the group under its old name, and
            // EditGroup shows the message carried through TempData.
            try
            {
                AuthConfiguration.RenameGroup(
                    renameModel.OldName,
                    renameModel.NewName,
                    mGroupsFile);
            }
            catch (Exception ex)
            {
                AddErrorForRedirect(ex.Message);
                return this.RedirectToAction("EditGroup",
                    new { name = renameModel.OldName });
            }
            return this.RedirectToAction("Index");
        }

        public IActionResult EditGroup(string name)
        {
            // GetGroup needs both files; a null result sends the browser to Index instead of
            // rendering an empty group.
            GroupModel groupModel = AuthConfiguration.GetGroup(
                name,
                mUsersFile,
                mGroupsFile);

            if (groupModel == null)
                return this.RedirectToAction("Index");

            // Shows errors left by RenameGroup, RemoveUserFromGroup or RemoveGroupFromGroup, which
            // all redirect here.
            AddModelErrorFromRedirection();
            return View("UpEditGroup", groupModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult RemoveGroup(string name)
        {
            // An unknown group redirects without error; a failed delete is reported on Index
            // through TempData.
            GroupModel groupModel = AuthConfiguration.GetGroup(
                name,
                mUsersFile,
                mGroupsFile);
            if (groupModel == null)
                return this.RedirectToAction("Index");

            try
            {
                AuthConfiguration.DeleteGroup(
                    name,
                    mGroupsFile);
            }
            catch (Exception ex)
            {
                AddErrorForRedirect(ex.Message);
            }
            return this.RedirectToAction("Index");
        }

        /// <summary>
        /// Only prefills the target group; the POST overload below performs the add.
        /// </summary>
        public IActionResult AddUserToGroup(string name)
        {
            AddMemberModel model = new AddMemberModel();
            model.Group = name;
            return View("UpAddUserToGroup", model);
        }

        /// <summary>
        /// Only prefills the target group; the POST overload performs the add.
        /// </summary>
        public IActionResult AddGroupToGroup(string name)
        {
            AddMemberModel model = new AddMemberModel();
            model.Group = name;
            return View("UpAddGroupToGroup", model);
        }

        public IActionResult AddUser()
        {
            return View("UpAddUser");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult AddGroupToGroup(AddMemberModel model)
        {
            if (!ModelState.IsValid)
                return View("UpAddGroupToGroup", model);

            try
            {
                // Only the groups file is passed; success returns to the edit page of the target
                // group.
                AuthConfiguration.AddGroupToGroup(model, mGroupsFile);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("UpAddGroupToGroup", model);
            }

            return this.RedirectToAction("EditGroup",
                new { name = model.Group });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult RemoveUserFromGroup(string name, string group)
        {
            try
            {
                // Removing a user passes both files, while removing a group passes only the groups
                // file; either way the browser returns to the group's edit page, with any error in
                // TempData.
                AuthConfiguration.DeleteUserFromGroup(
                    name,
                    group,
                    mUsersFile,
                    mGroupsFile);
            }
            catch (Exception ex)
            {
                AddErrorForRedirect(ex.Message);
            }

            return this.RedirectToAction("EditGroup",
                new { name = group });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult RemoveGroupFromGroup(string name, string group)
        {
            try
            {
                AuthConfiguration.DeleteGroupFromGroup(
                    name,
                    group,
                    mGroupsFile);
            }
            catch (Exception ex)
            {
                AddErrorForRedirect(ex.Message);
            }

            return this.RedirectToAction("EditGroup",
                new { name = group });
        }

        /// <summary>
        /// Uses the key ErrorMessage, the same one AddModelErrorFromRedirection reads; TempData
        /// keeps the value for the next request, so it survives exactly one redirect.
        /// </summary>
        void AddErrorForRedirect(string message)
        {
            TempData["ErrorMessage"] = message;
        }

        /// <summary>
        /// Reading TempData marks the entry for removal at the end of the request, so a message is
        /// shown once. Nothing is added when there is no entry or the stored value is not a string.
        /// </summary>
        void AddModelErrorFromRedirection()
        {
            string errorMessage = TempData["ErrorMessage"] as string;
            if (errorMessage == null)
                return;

            ModelState.AddModelError("", errorMessage);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult AddUserToGroup(AddMemberModel model)
        {
            if (!ModelState.IsValid)
                return View("UpAddUserToGroup", model);

            try
            {
                // Unlike AddGroupToGroup, both files are passed here.
                AuthConfiguration.AddUserToGroup(model, mUsersFile, mGroupsFile);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View("UpAddUserToGroup", model);
            }

            return this.RedirectToAction("EditGroup",
                new { name = model.Group });
        }

        /// <summary>
        /// Set in the constructor and read by every user and group action.
        /// </summary>
        readonly string mUsersFile;
        readonly string mGroupsFile;
    }
}
