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
            Refresh();
        }

        public SEID GetKnownSEID(SEID seid)
        {
            if (seid == null)
                return null;

            return GetSEIDFromName(seid.Data, seid.IsGroup);
        }

        public SEID[] GetSEIDGroups(SEID seid)
        {
            OrganizationMembers members = GetMembers();
            List<SEID> result = new List<SEID>();
            HashSet<string> found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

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

            if (FindUser(members, name) != null)
                return new SecurityMember(name, false);

            if (FindGroup(members, name) != null)
                return new SecurityMember(name, true);

            return null;
        }

        public void CheckPassword(SEID seidToCheck, SEID validSeid)
        {
            if (validSeid.Password != null && validSeid.Password.Equals(seidToCheck.Password))
                return;

            throw new CmInvalidPasswordException(seidToCheck.Data);
        }

        public SEID GetSEID(string user, string password)
        {
            SEID seid = GetSEIDFromName(user, false);

            if (seid == null || seid.Password == null || !seid.Password.Equals(password))
                throw new CmException("UP_INVALID_CREDENTIALS");

            return seid;
        }

        public void Refresh()
        {
            OrganizationMembers members = mMembersClient.Get(mOrganization);

            lock (mLock)
                mMembers = members ?? new OrganizationMembers();
        }

        public void Stop()
        {
        }

        OrganizationMembers GetMembers()
        {
            lock (mLock)
            {
                if (mMembers != null)
                    return mMembers;
            }

            Refresh();

            lock (mLock)
                return mMembers;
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

                if (!found.Add(group.Name))
                    continue;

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
            if (string.IsNullOrEmpty(pattern))
                return true;

            return name != null &&
                name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        readonly string mOrganization;
        readonly IOrganizationMembers mMembersClient;
        OrganizationMembers mMembers;
        readonly object mLock = new object();

        static readonly ILog mLog = LogManager.GetLogger("CloudProvider");
    }
}
