/*
 * Serves the users and groups of one organization from an in-memory snapshot of what the members
 * service returned, for authentication and group lookup. The snapshot sits in mMembers under
 * mLock. It is loaded by ConfigureProvider or Refresh, or lazily by the first query through
 * GetMembers. Queries walk the snapshot outside the lock, and every change runs under the lock
 * through GetMembersToChange, which swaps in fresh top-level lists before editing. Names match
 * regardless of case, and group membership is resolved through nested groups.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.CloudProvider
{
    /// <summary>
    /// Users and groups of a cloud organization (Cloud2 edition), read from the organization
    /// members service. Passwords are compared hashed, as the members service gives them.
    /// </summary>
    public class CloudProvider : ISEIDProvider
    {
        /// <summary>
        /// The client that fetches an organization's members; Get may return null, which Refresh
        /// and GetMembersToChange turn into an empty set.
        /// </summary>
        public interface IOrganizationMembers
        {
            OrganizationMembers Get(string organization);
        }

        public CloudProvider(string organization, IOrganizationMembers membersClient)
        {
            mOrganization = organization;
            mMembersClient = membersClient;
        }

        public void ConfigureProvider(string parameters)
        {
            // Loads the members straight away, replacing any snapshot already held.
            Refresh();
        }

        public SEID GetKnownSEID(SEID seid)
        {
            if (seid == null)
                return null;

            // Resolves again by name, so the returned SEID carries the stored email and current
            // password hash rather than whatever the caller passed.
            return GetSEIDFromName(seid.Data, seid.IsGroup);
        }

        public SEID[] GetSEIDGroups(SEID seid)
        {
            OrganizationMembers members = GetMembers();
            List<SEID> result = new List<SEID>();
            // Case-insensitive, so a group reached twice under different casing is reported once.
            HashSet<string> found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // CollectGroups also marks each visited group in found, which is what ends the walk
            // when groups nest circularly.
            CollectGroups(members, seid.Data, seid.IsGroup, found);

            foreach (string group in found)
                result.Add(new SEID(group, true));

            return result.ToArray();
        }

        public SEID GetSEIDFromName(string name, bool bIsGroup)
        {
            if (bIsGroup)
                return FindGroup(GetMembers(), name) == null ? null : new SEID(name, true);

            OrganizationMembers.UserInfo user = FindUser(GetMembers(), name);
            if (user == null)
                return null;

            return new SEID(user.Email, false, user.HashedPassword);
        }

        public string GetNameFromSEID(SEID seid)
        {
            return seid == null ? null : seid.Data;
        }

        public SecurityMember[] GetSecurityMembers(string pattern)
        {
            // Users come before groups in the result; a null or empty pattern lists everybody.
            List<SecurityMember> result = new List<SecurityMember>(GetUsers(pattern));
            result.AddRange(GetGroups(pattern));
            return result.ToArray();
        }

        public SecurityMember[] GetUsers(string pattern)
        {
            List<SecurityMember> result = new List<SecurityMember>();
            OrganizationMembers members = GetMembers();

            if (members.Users != null)
            {
                foreach (OrganizationMembers.UserInfo user in members.Users)
                {
                    if (Matches(user.Email, pattern))
                        result.Add(new SecurityMember(user.Email, false));
                }
            }

            return result.ToArray();
        }

        public SecurityMember[] GetGroups(string pattern)
        {
            List<SecurityMember> result = new List<SecurityMember>();
            OrganizationMembers members = GetMembers();

            if (members.Groups != null)
            {
                foreach (OrganizationMembers.GroupInfo group in members.Groups)
                {
                    if (Matches(group.Name, pattern))
                        result.Add(new SecurityMember(group.Name, true));
                }
            }

            return result.ToArray();
        }

        public SecurityMember GetSecurityMemberFromName(string name)
        {
            OrganizationMembers members = GetMembers();

            // Users are checked first, so a name used by both a user and a group comes back as the
            // user.
            if (FindUser(members, name) != null)
                return new SecurityMember(name, false);

            if (FindGroup(members, name) != null)
                return new SecurityMember(name, true);

            return null;
        }

        public void CheckPassword(SEID seidToCheck, SEID validSeid)
        {
            // Passes only when the known SEID has a password that equals the one being checked
            // under an ordinal, case-sensitive comparison; a stored null always fails.
            if (validSeid.Password != null && validSeid.Password.Equals(seidToCheck.Password))
                return;

            throw new CmInvalidPasswordException(seidToCheck.Data);
        }

        public SEID GetSEID(string user, string password)
        {
            SEID seid = GetSEIDFromName(user, false);

            // An unknown user, a user without a stored hash and a wrong password all give the same
            // error.
            if (seid == null || seid.Password == null || !seid.Password.Equals(password))
                throw new CmException("UP_INVALID_CREDENTIALS");

            return seid;
        }

        public void Refresh()
        {
            // The service call runs outside the lock, so a slow answer doesn't hold up queries;
            // only the swap of the snapshot is locked.
            OrganizationMembers members = mMembersClient.Get(mOrganization);

            lock (mLock)
                mMembers = members ?? new OrganizationMembers();
        }

        public void Stop()
        {
        }

        /// <summary>
        /// The Cloud API pushes the organization's user and group changes here; they apply to the
        /// members this server holds until the next Refresh reads them from the service again.
        /// The password comes hashed, as the members service gives it.
        /// </summary>
        public void CreateUser(string user, string password)
        {
            // The duplicate check and the add happen under one lock, so two concurrent creations
            // of the same name can't both succeed.
            lock (mLock)
            {
                OrganizationMembers members = GetMembersToChange();
                if (FindUser(members, user) != null)
                    throw new CmException("UP_USER_ALREADY_EXISTS", user);

                members.Users.Add(new OrganizationMembers.UserInfo
                {
                    Email = user,
                    HashedPassword = password
                });
            }
        }

        public void UpdatePassword(string user, string password)
        {
            // Throws UP_USER_NOT_EXISTS when the user is unknown.
            lock (mLock)
                GetExistingUser(GetMembersToChange(), user).HashedPassword = password;
        }

        public void DeleteUser(string user)
        {
            lock (mLock)
            {
                OrganizationMembers members = GetMembersToChange();
                // GetExistingUser throws before anything is removed if the user is unknown.
                // Afterwards the user is also dropped from every group's user list, so no group
                // keeps the name.
                members.Users.Remove(GetExistingUser(members, user));

                foreach (OrganizationMembers.GroupInfo group in members.Groups)
                {
                    if (group.Users != null)
                        group.Users.RemoveAll(n => SameName(n, user));
                }
            }
        }

        public void CreateGroup(string group)
        {
            lock (mLock)
            {
                OrganizationMembers members = GetMembersToChange();
                if (FindGroup(members, group) != null)
                    throw new CmException("UP_GROUP_ALREADY_EXISTS", group);

                members.Groups.Add(new OrganizationMembers.GroupInfo
                {
                    Name = group,
                    Users = new List<string>(),
                    Groups = new List<string>()
                });
            }
        }

        public void DeleteGroup(string group)
        {
            lock (mLock)
            {
                OrganizationMembers members = GetMembersToChange();
                // The group's own member lists go with it; the loop then clears references to it
                // from every group that contained it.
                members.Groups.Remove(GetExistingGroup(members, group));

                foreach (OrganizationMembers.GroupInfo parent in members.Groups)
                {
                    if (parent.Groups != null)
                        parent.Groups.RemoveAll(n => SameName(n, group));
                }
            }
        }

        public void RenameGroup(string oldName, string newName)
        {
            lock (mLock)
            {
                OrganizationMembers members = GetMembersToChange();
                // The old group must exist before the new name is checked. Because FindGroup
                // ignores case, a rename that only changes case finds the group itself and is
                // refused.
                OrganizationMembers.GroupInfo renamed = GetExistingGroup(members, oldName);

                if (FindGroup(members, newName) != null)
                    throw new CmException("UP_GROUP_ALREADY_EXISTS", newName);

                renamed.Name = newName;

                foreach (OrganizationMembers.GroupInfo parent in members.Groups)
                {
                    if (parent.Groups == null)
                        continue;

                    // AddGroupToGroup refuses duplicates, so each parent holds the name at most
                    // once and replacing the first match is enough.
                    int idx = parent.Groups.FindIndex(n => SameName(n, oldName));
                    if (idx != -1)
                        parent.Groups[idx] = newName;
                }
            }
        }

        public void AddUserToGroup(string group, string userToAdd)
        {
            lock (mLock)
            {
                OrganizationMembers members = GetMembersToChange();
                // Called only for its exception: the user must exist, and that is checked before
                // the group.
                GetExistingUser(members, userToAdd);
                OrganizationMembers.GroupInfo target = GetExistingGroup(members, group);

                // A group taken from the service may have a null user list; the list is created
                // here on first use.
                if (target.Users == null)
                    target.Users = new List<string>();

                if (target.Users.Exists(n => SameName(n, userToAdd)))
                    throw new CmException("UP_GROUP_ALREADY_CONTAINS_USER", group, userToAdd);

                target.Users.Add(userToAdd);
            }
        }

        public void RemoveUserFromGroup(string group, string userToRemove)
        {
            lock (mLock)
            {
                OrganizationMembers.GroupInfo target = GetExistingGroup(GetMembersToChange(), group);

                // The user need not exist. The error comes only when no entry was removed,
                // including when the group has no list.
                if (target.Users == null || target.Users.RemoveAll(n => SameName(n, userToRemove)) == 0)
                    throw new CmException("UP_GROUP_DOESNT_CONTAINS_USER", group, userToRemove);
            }
        }

        public void AddGroupToGroup(string group, string groupToAdd)
        {
            lock (mLock)
            {
                OrganizationMembers members = GetMembersToChange();
                GetExistingGroup(members, groupToAdd);
                OrganizationMembers.GroupInfo target = GetExistingGroup(members, group);

                // Compared case-insensitively, so adding "Dev" to "dev" is refused too.
                if (SameName(group, groupToAdd))
                    throw new CmException("UP_CANT_ADD_GROUP_TO_ITSELF");

                if (target.Groups == null)
                    target.Groups = new List<string>();

                if (target.Groups.Exists(n => SameName(n, groupToAdd)))
                    throw new CmException("UP_GROUP_ALREADY_CONTAINS_GROUP", group, groupToAdd);

                target.Groups.Add(groupToAdd);
            }
        }

        public void RemoveGroupFromGroup(string group, string groupToRemove)
        {
            lock (mLock)
            {
                OrganizationMembers.GroupInfo target = GetExistingGroup(GetMembersToChange(), group);

                if (target.Groups == null || target.Groups.RemoveAll(n => SameName(n, groupToRemove)) == 0)
                    throw new CmException("UP_GROUP_DOESNT_CONTAINS_GROUP", group, groupToRemove);
            }
        }

        OrganizationMembers GetMembers()
        {
            // Fast path under the lock. If nothing is loaded yet, Refresh runs outside it and the
            // snapshot is read again; concurrent first calls may each fetch, and the last swap
            // wins.
            lock (mLock)
            {
                if (mMembers != null)
                    return mMembers;
            }

            Refresh();

            lock (mLock)
                return mMembers;
        }

        /// <summary>
        /// Called under mLock. The lists are copied, so a members object that the client shares
        /// (its empty answer on a failure) is never changed.
        /// </summary>
        OrganizationMembers GetMembersToChange()
        {
            // This already runs inside mLock, so the service call here holds up other changes and
            // lazy loads until it returns.
            if (mMembers == null)
                mMembers = mMembersClient.Get(mOrganization) ?? new OrganizationMembers();

            // Only the top lists are new. The UserInfo and GroupInfo objects, and the member lists
            // inside groups, are the same ones the previous snapshot holds.
            mMembers = new OrganizationMembers
            {
                Users = mMembers.Users == null ?
                    new List<OrganizationMembers.UserInfo>() :
                    new List<OrganizationMembers.UserInfo>(mMembers.Users),
                Groups = mMembers.Groups == null ?
                    new List<OrganizationMembers.GroupInfo>() :
                    new List<OrganizationMembers.GroupInfo>(mMembers.Groups)
            };

            return mMembers;
        }

        static OrganizationMembers.UserInfo GetExistingUser(OrganizationMembers members, string name)
        {
            OrganizationMembers.UserInfo result = FindUser(members, name);
            if (result == null)
                throw new CmException("UP_USER_NOT_EXISTS", name);

            return result;
        }

        static OrganizationMembers.GroupInfo GetExistingGroup(OrganizationMembers members, string name)
        {
            OrganizationMembers.GroupInfo result = FindGroup(members, name);
            if (result == null)
                throw new CmException("UP_GROUP_NOT_EXISTS", name);

            return result;
        }

        static void CollectGroups(
            OrganizationMembers members, string name, bool bIsGroup, HashSet<string> found)
        {
            if (members.Groups == null)
                return;

            foreach (OrganizationMembers.GroupInfo group in members.Groups)
            {
                List<string> list = bIsGroup ? group.Groups : group.Users;
                if (list == null || !list.Exists(n => SameName(n, name)))
                    continue;

                // found.Add returns false for a group already collected, which stops the walk from
                // looping. For example, user u in G1 with G1 inside G2 gives {G1, G2}; starting
                // from group G1 when G1 and G2 contain each other gives {G2, G1}.
                if (!found.Add(group.Name))
                    continue;

                // Recursion switches to group mode, so the next level looks for this group's name
                // in the Groups lists of other groups.
                CollectGroups(members, group.Name, true, found);
            }
        }

        static OrganizationMembers.UserInfo FindUser(OrganizationMembers members, string name)
        {
            if (members.Users == null)
                return null;

            return members.Users.Find(u => SameName(u.Email, name));
        }

        static OrganizationMembers.GroupInfo FindGroup(OrganizationMembers members, string name)
        {
            if (members.Groups == null)
                return null;

            return members.Groups.Find(g => SameName(g.Name, name));
        }

        static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        static bool Matches(string name, string pattern)
        {
            // A null or empty pattern matches everything. Otherwise it is a case-insensitive
            // substring test, and a null name never matches; pattern "dev" matches "ops-DEV".
            if (string.IsNullOrEmpty(pattern))
                return true;

            return name != null &&
                name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        readonly string mOrganization;
        readonly IOrganizationMembers mMembersClient;
        /// <summary>
        /// Null until the first load, and assigned only under mLock.
        /// </summary>
        OrganizationMembers mMembers;
        readonly object mLock = new object();

        static readonly ILog mLog = LogManager.GetLogger("CloudProvider");
    }
}
