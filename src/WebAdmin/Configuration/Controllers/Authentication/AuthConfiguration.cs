/*
 * Connects the web admin's user, group and LDAP models to the server's files. The user and group
 * operations pass the users and groups file paths through to UserGroupManagement, and reads are
 * turned into models. The LDAP part spreads the conf's security string, LDAP settings and
 * working-mode settings over one flat model. On save it rebuilds those fields and writes the
 * reloaded conf back. EnsureFilesExist creates empty users and groups files when they are absent.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.CM.Server;
using Codice.CM.Server.UpProvider;
using Codice.Utils;

using WAModels = WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers.Authentication
{
    static class AuthConfiguration
    {
        internal static WAModels.UpConfigurationModel GetUpConfiguration(
            string usersFile, string groupsFile)
        {
            List<string> users = UserGroupManagement.GetUsers(null, usersFile);
            List<string> groups = UserGroupManagement.GetGroups(null, groupsFile);

            // Users are indexed by name so the group pass can attach each group to its users. A
            // repeated user name makes Dictionary.Add throw.
            Dictionary<string, WAModels.UserModel> userModels = 
                new Dictionary<string, WAModels.UserModel>();

            WAModels.UpConfigurationModel model = new WAModels.UpConfigurationModel();
            model.Users = new List<WAModels.UserModel>();

            foreach(string user in users)
            {
                WAModels.UserModel userModel = new WAModels.UserModel();
                userModel.Name = user;
                userModel.Groups = new List<string>();

                model.Users.Add(userModel);
                userModels.Add(user, userModel);
            }

            model.Groups = new List<WAModels.GroupModel>();

            // Each user's group list is built from the membership side: only a group's direct
            // members are read, nested groups are skipped, and names not in the users file are
            // ignored. Example: group dev with members ann and group qa adds "dev" only to ann's
            // Groups.
            foreach (string group in groups)
            {
                WAModels.GroupModel m = GetGroupModel(group, usersFile, groupsFile);
                model.Groups.Add(m);

                foreach (WAModels.MemberModel member in m.Members)
                {
                    if (member.IsGroup)
                    {
                        continue;
                    }

                    WAModels.UserModel userModel;
                    if(userModels.TryGetValue(member.Name, out userModel))
                    {
                        userModel.Groups.Add(group);
                    }
                }
            }

            return model;
        }

        internal static void AddUser(string userName, string password, string usersFile)
        {
            User user = new User(userName, password);
            UserGroupManagement.CreateUser(user, usersFile);
        }

        internal static void DeleteUser(string userName, string usersFile, string groupsFile)
        {
            UserGroupManagement.DeleteUser(userName, usersFile, groupsFile);
        }

        internal static void RenameUser(string oldName, string newName, string usersFile, string groupsFile)
        {
            UserGroupManagement.RenameUser(oldName, newName, usersFile, groupsFile);
        }

        internal static void AddGroup(string groupName, string groupsFile)
        {
            Group group = new Group(groupName);
            UserGroupManagement.CreateGroup(group, groupsFile);
        }

        internal static void DeleteGroup(string groupName, string groupsFile)
        {
            UserGroupManagement.DeleteGroup(groupName, groupsFile);
        }

        internal static void RenameGroup(string oldName, string newName, string groupsFile)
        {
            UserGroupManagement.RenameGroup(oldName, newName, groupsFile);
        }

        internal static void AddUserToGroup(WAModels.AddMemberModel model, string usersFile, string groupsFile)
        {
            UserGroupManagement.AddUserToGroup(model.Member, model.Group, usersFile, groupsFile);
        }

        internal static void AddGroupToGroup(WAModels.AddMemberModel model, string groupsFile)
        {
            // Group-in-group calls pass the parent group before the member, the reverse of the
            // order used by the user-in-group calls.
            UserGroupManagement.AddGroupToGroup(model.Group, model.Member, groupsFile);
        }

        internal static void DeleteUserFromGroup(string member, string group, string usersFile, string groupsFile)
        {
            UserGroupManagement.DeleteUserFromGroup(member, group, usersFile, groupsFile);
        }

        internal static void DeleteGroupFromGroup(string member, string group, string groupsFile)
        {
            UserGroupManagement.DeleteGroupFromGroup(group, member, groupsFile);
        }

        internal static void ChangeUserPassword(string userName, string newPassword, string usersFile)
        {
            UserGroupManagement.ResetUserPassword(userName, newPassword, usersFile);
        }

        internal static bool ExistsUser(string userName, string usersFile)
        {
            return ManageUser.FindUser(userName, usersFile) != null;
        }

        internal static WAModels.GroupModel GetGroup(string group, string usersFile, string groupsFile)
        {
            // An unknown group gives null rather than a model with no members, so callers can tell
            // a missing group from an empty one.
            if(string.IsNullOrEmpty(GroupConf.FindGroup(group, groupsFile)))
            {
                return null;
            }

            WAModels.GroupModel m = GetGroupModel(group, usersFile, groupsFile);
            return m;
        }

        internal static void EnsureFilesExist(string usersFile, string groupsFile)
        {
            // Each file is created empty only when absent; existing files are left untouched.
            if (!File.Exists(usersFile))
            {
                File.WriteAllText(usersFile, string.Empty);
            }

            if (File.Exists(groupsFile))
            {
                return;
            }

            File.WriteAllText(groupsFile, string.Empty);
        }

        static WAModels.GroupModel GetGroupModel(string group, string usersFile, string groupsFile)
        {
            WAModels.GroupModel model = new WAModels.GroupModel();
            model.Name = group;
            model.Members = new List<WAModels.MemberModel>();

            // Members keep the order in which GetGroupMembers returns them. Each one carries
            // IsGroup so that nested groups can be told apart from users.
            foreach (SecurityMember member in 
                UserGroupManagement.GetGroupMembers(group, usersFile, groupsFile))
            {
                WAModels.MemberModel m = new WAModels.MemberModel();
                m.Name = member.Name;
                m.IsGroup = member.IsGroup;
                model.Members.Add(m);
            }
            return model;
        }

        internal static WAModels.LdapConfigurationModel GetLdapConfiguration(ServerConfigData serverConf)
        {
            WAModels.LdapConfigurationModel model = new WAModels.LdapConfigurationModel();

            // When the security string yields no parameters, the connection fields keep their
            // defaults while the remaining LDAP fields are still filled.
            LdapParameters ldapParameters = LdapParameters.FromString(serverConf.SecurityConfig);

            if (ldapParameters != null)
            {
                model.Server      = ldapParameters.server;
                model.Port        = ldapParameters.port;
                model.ServerType  = GetLdapServerType(ldapParameters.typeOfServer);
                model.UserName    = ldapParameters.username;
                model.Password    = ldapParameters.password;
                model.Domain      = LdapDomainConverter.GetDcDomain(ldapParameters.domain);
            }

            model.TokenEncryptionKey = serverConf.LdapTokenPrivateKey;

            // A conf without LdapSettings is read through a fresh default instance, so the display
            // name and timeout show that instance's defaults.
            LdapSettings ldapSettings = serverConf.LdapSettings != null ?
                serverConf.LdapSettings : new LdapSettings();

            model.UserDisplayName = ldapSettings.UserDisplayNameAttribute;
            model.Timeout = ldapSettings.TimeoutSeconds;

            // Only "true" or "yes", in any case, turn this on. A missing or different value reads
            // as false.
            model.DisableUserReload = GetBoolValue(serverConf.DisableReloadUsers);

            model.UsePlasticGroups = WorkingModeSettings.IsUsingMixedUPGroupsAuthentication(serverConf);
            model.IgnoreLDAPGroups = WorkingModeSettings.HasToExcludeGroupsFromMainWorkingMode(serverConf);
            return model;
        }

        internal static void SaveLdapConfiguration(WAModels.LdapConfigurationModel model, string serverConfFile)
        {
            // The connection is packed into one string through LdapParameters, with the password
            // passed through CryptoServices.GetCipherPassword.
            LdapParameters ldapParameters = BuildLdapParameters(model);

            ServerConfigData serverConf = ServerConfigDataFile.Load(serverConfFile);

            serverConf.SecurityConfig = ldapParameters.ToString();
            serverConf.LdapTokenPrivateKey = model.TokenEncryptionKey;
            // A new LdapSettings replaces the old one, so any property other than these two takes
            // the new instance's default.
            serverConf.LdapSettings = new LdapSettings();
            serverConf.LdapSettings.UserDisplayNameAttribute = model.UserDisplayName;
            serverConf.LdapSettings.TimeoutSeconds = model.Timeout;
            // This writes "true" or "false", which GetBoolValue reads back.
            serverConf.DisableReloadUsers = model.DisableUserReload.ToString().ToLower();

            // Both group flags are folded into one working-mode string. Load reads them back
            // through the two WorkingModeSettings queries.
            serverConf.WorkingModeSettings = WorkingModeSettings.ToString(
                model.UsePlasticGroups, model.IgnoreLDAPGroups);

            ServerConfigDataFile.Save(serverConfFile, serverConf);
        }

        internal static LdapParameters BuildLdapParameters(WAModels.LdapConfigurationModel model)
        {
            // Server type and port are stored as text. ServerType.ToString() writes the enum name,
            // which GetLdapServerType parses back.
            return new LdapParameters(
                model.ServerType.ToString(),
                model.Server,
                model.Port.ToString(),
                model.UserName,
                CryptoServices.GetCipherPassword(model.Password),
                model.Domain);
        }

        static TypeOfLDAPServer GetLdapServerType(string serverType)
        {
            TypeOfLDAPServer type;

            // This Enum.TryParse overload is case-sensitive and also accepts numeric text. A null,
            // empty or unknown name falls back to ActiveDirectory.
            if(!Enum.TryParse<TypeOfLDAPServer>(serverType, out type))
            {
                return TypeOfLDAPServer.ActiveDirectory;
            }

            return type;
        }

        static bool GetBoolValue(string value)
        {
            if(string.IsNullOrEmpty(value))
            {
                return false;
            }

            // Case-insensitive match on the two accepted spellings, so "1" or "on" count as false.
            return string.Compare(value, "true", true) == 0 ||
                   string.Compare(value, "yes", true) == 0;
        }

        internal static SEIDWorkingMode GetSeidWorkingMode(string workingMode)
        {
            SEIDWorkingMode seidWorkingMode;
            // An unparseable mode name falls back to NameWorkingMode.
            if(!Enum.TryParse<SEIDWorkingMode>(workingMode, out seidWorkingMode))
            {
                return SEIDWorkingMode.NameWorkingMode;
            }

            return seidWorkingMode;
        }
    }
}
