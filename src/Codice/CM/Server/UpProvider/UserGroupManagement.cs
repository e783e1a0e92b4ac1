/*
 * Public entry points for managing users and groups in the two config files, built on ManageUser
 * and GroupConf. New names pass IsValidName before creation or rename, and group edits that
 * involve a user first confirm that the user exists in the users file. Deleting or renaming a user
 * changes the two files one after the other: the users file first, then the references in the
 * groups file. Reads of groups here go to GroupConf directly, not through UpProvider's cached
 * list.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server.UpProvider;
using static Codice.CM.Server.UpProvider.GroupConf;
using Codice.CM.Server.GroupInfo;

using System.Collections;
using Codice.LogWrapper;

using Codice.CM.Common;

namespace Codice.CM.Server.UpProvider
{
  public class UserGroupManagement
  {
    ///////////////////////////////
    //  public methods
    /////////////////////////////

    public static void CreateUser(User user, string usersFile)
    {
      // The name rules are applied only at this layer; calling ManageUser.CreateUser directly
      // bypasses them.
      if (!IsValidName(user.UserName))
      {
        throw new CmException("UP_INVALID_USERNAME", user.UserName);
      }
      ManageUser.CreateUser(user, usersFile);
    }

    public static void CreateGroup(Group group, string groupsFile)
    {
      if (!IsValidName(group.GroupName))
      {
        throw new CmException("UP_INVALID_GROUPNAME", group.GroupName);
      }
      GroupConf.CreateGroup(group,groupsFile);
    }

    public static bool CheckUserPassword(string userName, string password, string usersFile)
    {
      return ManageUser.CheckUserPassword(userName, password, usersFile);
    }

    public static void ResetUserPassword(string userName, string newPassword, string usersFile)
    {
      ManageUser.ResetUserPassword(userName, newPassword, usersFile);
    }

    public static void ChangeUserPassword(string userName, string oldPassword,
      string newPassword, string usersFile)
    {
      ManageUser.ChangeUserPassword(userName, oldPassword,
        newPassword, usersFile);
    }

    public static void AddUserToGroup(string userName, string groupName,
      string usersFile, string groupsFile)
    {
      if (ManageUser.FindUser(userName, usersFile) == null)
      {
        throw new CmException("UP_USER_NOT_EXISTS", userName);
      }
      GroupConf.AddUserToGroup(userName, groupName, groupsFile);
    }

    /// <summary>
    /// There is no users-file check here because both names are groups, handled entirely by
    /// GroupConf.
    /// </summary>
    public static void AddGroupToGroup(string groupName, string groupToAdd,
      string groupsFile)
    {
      GroupConf.AddGroupToGroup(groupName, groupToAdd, groupsFile);
    }

    public static void DeleteUserFromGroup(string userName, string groupName,
      string usersFile, string groupsFile)
    {
      if (ManageUser.FindUser(userName, usersFile) == null)
      {
        throw new CmException("UP_USER_NOT_EXISTS", userName);
      }
      GroupConf.DeleteUserFromGroup(userName, groupName, groupsFile);
    }

    public static void DeleteGroupFromGroup(string groupName, string groupToDelete, string groupsFile)
    {
      GroupConf.DeleteGroupFromGroup(groupName, groupToDelete, groupsFile);
    }

    public static void DeleteUser(string userName, string usersFile, string groupsFile)
    {
      // If the user is absent, ManageUser throws before groups.conf is touched.
      ManageUser.DeleteUser(userName, usersFile);
      GroupConf.DeleteUserReferenceInGroups(userName, groupsFile);
    }

    public static void RenameUser(string oldName, string newName,
      string usersFile, string groupsFile)
    {
      // Only the form of the new name is checked here. ManageUser.RenameUser then rejects a
      // missing old name or a clashing new one before any group references are updated.
      if (!IsValidName(newName))
      {
        throw new CmException("UP_INVALID_USERNAME", newName);
      }
      ManageUser.RenameUser(oldName, newName, usersFile);
      GroupConf.UpdateUserReferenceInGroups(oldName, newName, groupsFile);
    }

    public static void RenameGroup(string oldName, string newName, string groupsFile)
    {
      if (!IsValidName(newName))
      {
        throw new CmException("UP_INVALID_GROUPNAME", newName);
      }
      GroupConf.RenameGroup(oldName, newName, groupsFile);
    }

    public static void DeleteGroup(string groupName, string groupsFile)
    {
      GroupConf.DeleteGroup(groupName, groupsFile);
    }

    public static string[] GetMemberGroupsFromExistingMember(string name, bool bIsGroup,
      string usersFile, string groupsFile)
    {
      // Existence is checked against the files themselves before GroupConf's unchecked membership
      // lookup runs.
      if (bIsGroup && GroupConf.FindGroup(name, groupsFile) == null)
      {
        throw new CmException("UP_GROUP_NOT_EXISTS", name);
      }
      if (!bIsGroup && ManageUser.FindUser(name, usersFile) == null)
      {
        throw new CmException("UP_USER_NOT_EXISTS", name);
      }
      return GroupConf.GetMemberGroupsUnchecked(name, bIsGroup, groupsFile);
    }

    public static List<string> GetUsers(string pattern, string usersFile)
    {
      return ManageUser.GetUsers(pattern, usersFile);
    }

    public static List<string> GetGroups(string pattern, string groupsFile)
    {
      return GroupConf.GetGroups(pattern, groupsFile);
    }

    public static IList GetGroupMembers(string groupName, string usersFile, string groupsFile)
    {
      return GroupConf.GetGroupMembers(groupName, usersFile, groupsFile);
    }

    ///////////////////////////////
    //  private methods
    /////////////////////////////

    private static bool IsValidName(string userName)
    {
      // Null or empty names fail first, which also stops the userName[0] access below from
      // indexing an empty string.
      if (string.IsNullOrEmpty(userName))
      {
        return false;
      }
      // A ':' would break the "name:password" line, which must split into exactly two parts; for
      // example, "a:b" is refused.
      if (userName.IndexOf(":") >= 0)
      {
        return false;
      }
      // Names starting with GroupConf.GROUP_PREFFIX are refused. This applies to users and groups
      // alike, since both go through this check.
      if (userName[0] == GroupConf.GROUP_PREFFIX)
      {
        return false;
      }
      return true;
    }
  }
}
