/*
 * Manages a text file of groups in which each line is the group name followed by its members, each
 * ending in ':', with nested groups written as '@' plus the group name. Most operations find the
 * group's line with FindGroup, which ignores case. They check their preconditions and throw
 * CmException on failure, then rewrite the file through FileOperations. ParseLine holds the rules
 * for reading a line and Edit builds new lines. ReadUpGroups parses the whole file into UpGroup
 * objects and collects duplicated lines, self-containment and cycles into an error string instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.UpProvider
{
    /// <summary>
    /// This class provides operations to work with the security users
    /// configuration.
    /// </summary>
    public static class GroupConf
    {
        /// <summary>
        /// Returns, in file order, each group whose name contains pattern (case-sensitive IndexOf);
        /// a null or empty pattern returns every group.
        /// </summary>
        internal static List<string> GetGroups(string pattern, string groupsFile)
        {
            List<string> result = new List<string>();

            long start = Environment.TickCount;

            using (StreamReader sr = FileOperations.BuildStreamReader(groupsFile))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(line))
                        continue;

                    string group = ParseLine.GetGroupNameFromGroupLine(line);
                    if (string.IsNullOrEmpty(group))
                        continue;

                    if (string.IsNullOrEmpty(pattern) ||
                        group.IndexOf(pattern) != -1)
                    {
                        result.Add(group);
                    }
                }
            }

            mLog.InfoFormat("GetGroups. [{0}] loaded in {1} ms",
                groupsFile,
                Environment.TickCount - start);

            return result;
        }

        /// <summary>
        /// A new group needs a name not already present (ignoring case, through FindGroup) and no
        /// members. It is then appended as a line holding only the name and ':'.
        /// </summary>
        internal static void CreateGroup(Group group, string groupsFile)
        {
            if (FindGroup(group.GroupName, groupsFile) != null)
            {
                throw new CmException("UP_GROUP_ALREADY_EXISTS",
                    group.GroupName);
            }

            if (group.Members.Count > 0)
            {
                throw new CmException(
                    "UP_CANT_CREATE_NEW_GROUP_WITH_MEMBERS");
            }

            Edit.DoCreateGroup(group, groupsFile);
        }

        internal static void DeleteGroup(string groupName, string groupsFile)
        {
            string groupLine = FindGroup(groupName, groupsFile);

            if (groupLine == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS",
                    groupName);
            }

            FileOperations.DeleteLineFromFile(groupLine, groupsFile);

            // The name comes from the stored line, so the stored casing is used in the reference
            // replace below, not the caller's.
            string cleanGroupName =
                ParseLine.GetGroupNameFromGroupLine(groupLine);

            // This is an ordinal, case-sensitive replace over the whole file. Example: deleting
            // dev turns the line qa:ann:@dev: into qa:ann:.
            FileOperations.ReplaceInfoInFile(
                GROUP_PREFFIX + cleanGroupName + ":",
                string.Empty,
                groupsFile);
        }

        /// <summary>
        /// The new name is checked before the old one, and FindGroup ignores case. A rename that
        /// only changes casing, such as Dev to dev, therefore fails with UP_GROUP_ALREADY_EXISTS.
        /// </summary>
        public static void RenameGroup(
            string oldName,
            string newName,
            string groupsFile)
        {
            if (FindGroup(newName, groupsFile) != null)
                throw new CmException("UP_GROUP_ALREADY_EXISTS",
                    newName);

            string oldGroupLine = FindGroup(oldName, groupsFile);
            if (oldGroupLine == null)
                throw new CmException("UP_GROUP_NOT_EXISTS",
                    oldName);

            string cleanOldName =
                ParseLine.GetGroupNameFromGroupLine(oldGroupLine);

            // Only the name before the first ':' is replaced, so the members on the line stay
            // as they are.
            string newLine = newName +
                oldGroupLine.Substring(cleanOldName.Length);

            // Only the group's own line is rewritten here; references on other lines are replaced
            // next.
            FileOperations.ReplaceLineInFile(oldGroupLine, newLine, groupsFile);

            // Replace old group in the members lines.
            string oldGroup = GROUP_PREFFIX + cleanOldName + ":";
            // The trailing ':' keeps a rename of dev from touching @devops: references.
            string newGroup = GROUP_PREFFIX + newName + ":";

            FileOperations.ReplaceInfoInFile(oldGroup, newGroup, groupsFile);
        }

        /// <summary>
        /// Appends the user as "name:" at the end of the group's line, which already ends with ':'
        /// when it was written by these methods. Example: dev:ann: plus bob becomes dev:ann:bob:.
        /// </summary>
        internal static void AddUserToGroup(
            string userName,
            string groupName,
            string groupsFile)
        {
            string groupLine = FindGroup(groupName, groupsFile);
            if (groupLine == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS",
                    groupName);
            }

            // GroupContainsUser ignores case, so Ann counts as already present when ann is listed.
            if (ParseLine.GroupContainsUser(groupLine, userName))
            {
                throw new CmException("UP_GROUP_ALREADY_CONTAINS_USER",
                    groupName,
                    userName);
            }

            string newLine = groupLine + userName + ":";
            FileOperations.ReplaceLineInFile(groupLine, newLine, groupsFile);
        }

        public static void DeleteUserFromGroup(
            string userName,
            string groupName,
            string groupsFile)
        {
            string groupLine = FindGroup(groupName, groupsFile);
            if (groupLine == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS",
                    groupName);
            }

            if (!ParseLine.GroupContainsUser(groupLine, userName))
            {
                throw new CmException("UP_GROUP_DOESNT_CONTAINS_USER",
                    groupName, userName);
            }

            // Edit.DeleteUserFromGroupLine rebuilds the line without any member equal to the user,
            // ignoring case.
            string newLine = Edit.DeleteUserFromGroupLine(userName, groupLine);
            FileOperations.ReplaceLineInFile(groupLine, newLine, groupsFile);
        }

        /// <summary>
        /// Both groups must exist, the member must not be listed yet, and a group can't be added to
        /// itself. Only direct self-reference is rejected here; cycles through other groups are
        /// only detected by ReadUpGroups.Read.
        /// </summary>
        internal static void AddGroupToGroup(
            string groupName,
            string groupToAdd,
            string groupsFile)
        {
            string groupLine = FindGroup(groupName, groupsFile);

            if (groupLine == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS",
                    groupName);
            }

            if (FindGroup(groupToAdd, groupsFile) == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS",
                    groupToAdd);
            }

            if (ParseLine.GroupContainsGroup(groupLine, groupToAdd))
            {
                throw new CmException("UP_GROUP_ALREADY_CONTAINS_GROUP",
                    groupName, groupToAdd);
            }

            if (string.Compare(groupName, groupToAdd, true) == 0)
                throw new CmException("UP_CANT_ADD_GROUP_TO_ITSELF");

            // The member is written with the casing the caller passed, not the stored one.
            string newLine = groupLine + GROUP_PREFFIX + groupToAdd + ":";
            FileOperations.ReplaceLineInFile(groupLine, newLine, groupsFile);
        }

        public static void DeleteGroupFromGroup(
            string groupName,
            string groupToDelete,
            string groupsFile)
        {
            string groupLine = FindGroup(groupName, groupsFile);
            if (groupLine == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS",
                    groupName);
            }

            if (FindGroup(groupToDelete, groupsFile) == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS",
                    groupToDelete);
            }

            if (!ParseLine.GroupContainsGroup(groupLine, groupToDelete))
            {
                throw new CmException("UP_GROUP_DOESNT_CONTAINS_GROUP",
                    groupName, groupToDelete);
            }

            // Removes every case-insensitive occurrence of "@name:" on the line. Regex.Escape
            // keeps characters in the name from acting as pattern syntax.
            string newLine = Regex.Replace(
                groupLine,
                Regex.Escape(GROUP_PREFFIX + groupToDelete + ":"),
                string.Empty,
                RegexOptions.IgnoreCase);

            FileOperations.ReplaceLineInFile(
                groupLine, newLine, groupsFile);
        }

        /// <summary>
        /// Returns the first whole line whose name part equals groupName ignoring case, or null;
        /// later duplicate lines are never reached. The finally logs the elapsed time on both
        /// return paths and on exceptions.
        /// </summary>
        public static string FindGroup(string groupName, string groupsFile)
        {
            long start = Environment.TickCount;

            try
            {
                using (StreamReader sr =
                    FileOperations.BuildStreamReader(groupsFile))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (string.IsNullOrEmpty(line))
                            continue;

                        if (string.Compare(
                           ParseLine.GetGroupNameFromGroupLine(line),
                           groupName,
                           true) != 0)
                            continue;

                        return line;
                    }

                    return null;
                }
            }
            finally
            {
                mLog.InfoFormat("FindGroup. [{0}] loaded in {1} ms",
                    groupsFile,
                    Environment.TickCount - start);
            }
        }

        internal static string[] GetMemberGroupsUnchecked(
            string name, bool bIsGroup, string groupsFile)
        {
            long start = Environment.TickCount;

            List<string> result = new List<string>();

            using (StreamReader sr = FileOperations.BuildStreamReader(groupsFile))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (String.IsNullOrEmpty(line))
                        continue;

                    if (!ParseLine.GroupContainsMember(line, name, bIsGroup))
                        continue;

                    result.Add(ParseLine.GetGroupNameFromGroupLine(line));
                }
            }

            mLog.InfoFormat("GetMemberGroupsUnchecked. [{0}] loaded in {1} ms",
                groupsFile,
                Environment.TickCount - start);

            return result.ToArray();
        }

        public static List<SecurityMember> GetGroupMembers(
            string groupName, string usersFile, string groupsFile)
        {
            string groupLine = FindGroup(groupName, groupsFile);
            // IsNullOrEmpty also covers the null FindGroup returns for an unknown group.
            if (string.IsNullOrEmpty(groupLine))
            {
                throw new CmException("UP_GROUP_NOT_EXISTS", groupName);
            }

            List<SecurityMember> members = new List<SecurityMember>();
            // Members whose user or group can't be found are left out of the result instead of
            // failing.
            foreach (string groupMember in
                ParseLine.GetMembersFromGroupLine(groupLine))
            {
                SecurityMember member = GetSecurityMember(
                    groupMember, usersFile, groupsFile);

                if (member != null)
                    members.Add(member);
            }

            return members;
        }

        /// <summary>
        /// Removes the references in theGroupsfile to theUsers
        /// </summary>
        /// <param name="userToDelete">User to remove</param>
        /// <param name="groupsFile">File with the relations
        /// between groups and users</param>
        internal static void DeleteUserReferenceInGroups(
            string userToDelete, string groupsFile)
        {
            // A line without ':' makes GetMembersFromGroupLine throw, and since writing only
            // starts after every line is read, the file is then left unchanged. Surviving lines
            // are rebuilt in name:m1:m2: form.
            List<string> fileLines = new List<string>();
            using (StreamReader sr = FileOperations.BuildStreamReader(groupsFile))
            {
                string line = string.Empty;

                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(line))
                        continue;

                    fileLines.Add(Edit.DeleteUserFromGroupLine(userToDelete, line));
                }
            }

            File.WriteAllLines(groupsFile, fileLines);
        }

        /// <summary>
        /// Renames the references in theGroupsfile to theUser
        /// </summary>
        internal static void UpdateUserReferenceInGroups(
            string oldUserName, string newUserName, string groupsFile)
        {
            // Every line passes through ReplaceUserInGroupLine before anything is written, so a
            // corrupt line throws with the file untouched.
            List<string> fileLines = new List<string>();

            using (StreamReader sr = FileOperations.BuildStreamReader(groupsFile))
            {
                string line = string.Empty;

                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(line))
                        continue;

                    fileLines.Add(
                        ParseLine.ReplaceUserInGroupLine(
                            oldUserName, newUserName, line));
                }
            }

            File.WriteAllLines(groupsFile, fileLines);
        }

        /// <summary>
        /// A leading @ marks a nested group, which is checked against the groups file; anything
        /// else is looked up as a user in usersFile. A member found in neither gives null.
        /// </summary>
        static SecurityMember GetSecurityMember(
            string groupMember, string usersFile, string groupsFile)
        {
            if (groupMember[0] == GROUP_PREFFIX)
            {
                string groupName = groupMember.Substring(1);

                //can't happen, but, just in case...
                if (GroupConf.FindGroup(groupName, groupsFile) == null)
                    return null;

                return new SecurityMember(groupName, true);
            }

            if (ManageUser.FindUser(groupMember, usersFile) == null)
                return null;

            return new SecurityMember(groupMember, false);
        }

        static ILog mLog = LogManager.GetLogger(typeof(GroupConf));

        internal static char GROUP_PREFFIX = '@';

        // All the code related to the work of reading
        // all groups in groups file
        public class UpGroup
        {
            public readonly string Name;
            /// <summary>
            /// Users and Groups are null, not empty, when the line listed no member of that kind or
            /// the group was referenced but never defined.
            /// </summary>
            public readonly List<string> Users;
            public readonly List<string> Groups;

            internal UpGroup(
                string name, List<string> users, List<string> groups)
            {
                Name = name;
                Users = users;
                Groups = groups;
            }
        }

        // Reads the groups file and checks group recursion.
        public static class ReadUpGroups
        {
            /// <summary>
            /// Same as the overload below but discards the error text, so inconsistencies only show
            /// up in the log.
            /// </summary>
            public static List<UpGroup> Read(string groupsFile)
            {
                string error;
                return Read(groupsFile, out error);
            }

            public static List<UpGroup> Read(string groupsFile, out string error)
            {
                error = string.Empty;
                long start = Environment.TickCount;
                List<GroupForRecursion> gForRecursion =
                    new List<GroupForRecursion>();

                using (StreamReader sr =
                       FileOperations.BuildStreamReader(groupsFile))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (string.IsNullOrEmpty(line))
                            continue;

                        string groupName =
                            ParseLine.GetGroupNameFromGroupLine(line);

                        // Names are matched here with ==, which is case-sensitive, unlike
                        // FindGroup.
                        GroupForRecursion group = gForRecursion.Find(
                            g => g.Name == groupName);

                        // A node can exist already because an earlier line referenced it. Only a
                        // node that already has members makes this line a duplicate. Example:
                        // dev:@qa: then qa:ann: fills the qa node, and a later qa:bob: line is
                        // reported and skipped.
                        if (group != null)
                        {
                            if (group.Users != null || group.Groups != null)
                            {
                                error += "Duplicated group line " +
                                    line + Environment.NewLine;
                                continue;
                            }
                        }
                        else
                        {
                            group = new GroupForRecursion(groupName);
                            gForRecursion.Add(group);
                        }

                        string[] groupMembers =
                            ParseLine.GetMembersFromGroupLine(line);

                        foreach (string member in groupMembers)
                        {
                            if (!ParseLine.IsGroup(member))
                            {
                                group.AddUser(member);
                                continue;
                            }

                            string groupInGroup =
                                ParseLine.GetCleanMember(member, true);

                            // A direct self-reference is reported and not linked, so it never
                            // turns into a one-group cycle.
                            if (groupInGroup == group.Name)
                            {
                                error += "Group can't contain itself " +
                                    groupInGroup + " " + line;

                                continue;
                            }

                            // A group referenced before its own line gets a placeholder node now,
                            // and its line fills it in later. A group that is only referenced
                            // stays in the result with null Users and Groups.
                            GroupForRecursion gInG = gForRecursion.Find(
                                g => g.Name == groupInGroup);

                            if (gInG != null)
                            {
                                group.AddGroup(gInG);
                                continue;
                            }

                            gInG = new GroupForRecursion(groupInGroup);

                            gForRecursion.Add(gInG);

                            group.AddGroup(gInG);
                        }
                    }
                }

                // Loading time and recursion-check time are logged separately.
                long checkRecursionStart = Environment.TickCount;

                error += CheckRecursion(gForRecursion);

                mLog.InfoFormat("ReadGroups. [{0}] loaded in {1} ms. " +
                    "Recursion checked in {2} ms",
                    groupsFile,
                    checkRecursionStart - start,
                    Environment.TickCount - checkRecursionStart);

                if (!string.IsNullOrEmpty(error))
                {
                    mLog.ErrorFormat("{0} is inconsistent. {1}",
                        groupsFile, error);
                }

                // Nested groups are reduced to their names for UpGroup; a null Groups list stays
                // null.
                List<UpGroup> upGroups = new List<UpGroup>(gForRecursion.Count);
                foreach (GroupForRecursion group in gForRecursion)
                {
                    upGroups.Add(
                        new UpGroup(group.Name,
                            group.Users,
                            group.Groups == null ? null :
                            group.Groups.Select(g => g.Name).ToList()));
                }

                return upGroups;
            }

            /// <summary>
            /// Starts a depth-first walk from every group with a path holding only that group, so a
            /// cycle is reported once for each group on it. Example: a contains b and b contains a
            /// gives "a =&gt; b =&gt; a" and "b =&gt; a =&gt; b".
            /// </summary>
            static string CheckRecursion(List<GroupForRecursion> groups)
            {
                StringBuilder errores = new StringBuilder();

                foreach (GroupForRecursion group in groups)
                {
                    List<string> initialGroups = new List<string>();
                    initialGroups.Add(group.Name);

                    string message = ContainsGroupRecursively(
                        group.Groups, initialGroups);

                    if (!string.IsNullOrEmpty(message))
                        errores.AppendLine(message);
                }

                return errores.ToString();
            }

            /// <summary>
            /// If any direct child is already on the path, returns one cycle message without
            /// descending further. Otherwise recurses into each child with the path extended by
            /// that child. Each path holds only distinct names, so the walk ends even on cyclic
            /// data.
            /// </summary>
            static string ContainsGroupRecursively(
                List<GroupForRecursion> groups, List<string> parents)
            {
                if (groups == null || groups.Count == 0)
                    return null;

                string parentRoute = GetParentRoute(parents);

                foreach (string parent in parents)
                {
                    if (groups.Find(g => g.Name == parent) != null)
                        return string.Format(
                            "Group {0} contains itself recursively: {1}",
                            parent, parentRoute + " => " + parent);
                }

                StringBuilder errores = new StringBuilder();
                foreach (GroupForRecursion group in groups)
                {
                    // Each child gets its own copy of the path so sibling branches don't see each
                    // other's names.
                    List<string> currentValues = new List<string>(parents);
                    currentValues.Add(group.Name);

                    string message = ContainsGroupRecursively(
                        group.Groups, currentValues);

                    if (!string.IsNullOrEmpty(message))
                        errores.AppendLine(message);
                }

                return errores.ToString();
            }

            /// <summary>
            /// Joins names with " =&gt; ", for example [a, b] gives "a =&gt; b".
            /// </summary>
            static string GetParentRoute(List<string> parents)
            {
                StringBuilder builder = new StringBuilder();
                foreach (string parent in parents)
                {
                    if (builder.Length == 0)
                        builder.Append(parent);
                    else
                        builder.Append(" => " + parent);
                }

                return builder.ToString();
            }

            // Temp class for read the file
            class GroupForRecursion
            {
                public readonly string Name;

                /// <summary>
                /// Stays null until the first AddUser or AddGroup; Read uses that to tell a
                /// placeholder from a group whose line was already read.
                /// </summary>
                public List<string> Users;
                public List<GroupForRecursion> Groups;

                internal GroupForRecursion(string name)
                {
                    Name = name;
                }

                internal void AddUser(string user)
                {
                    if (Users == null)
                        Users = new List<string>();

                    Users.Add(user);
                }

                internal void AddGroup(GroupForRecursion group)
                {
                    if (Groups == null)
                        Groups = new List<GroupForRecursion>();

                    Groups.Add(group);
                }
            }
        }

        private static class Edit
        {
            internal static string DeleteUserFromGroupLine(
                string userName, string groupLine)
            {
                StringBuilder newLine = new StringBuilder();

                newLine.Append(ParseLine.GetGroupNameFromGroupLine(groupLine));
                newLine.Append(":");

                foreach (string member in ParseLine.GetMembersFromGroupLine(groupLine))
                {
                    if (string.Compare(member, userName, true) == 0)
                        continue;

                    newLine.Append(member);
                    newLine.Append(":");
                }

                return newLine.ToString();
            }

            internal static void DoCreateGroup(
                Group group,
                string groupsFile)
            {
                using (StreamWriter sw =
                    FileOperations.BuildStreamWriter(groupsFile, true))
                {
                    // A line break is written first only when the file already has content, so the
                    // first group does not start with a blank line. After File.WriteAllLines the
                    // file already ends with a break, which leaves an empty line that every reader
                    // here skips.
                    if (sw.BaseStream.Position != 0)
                        sw.Write(sw.NewLine);

                    // The new line holds only the name and ':'; members are appended by
                    // AddUserToGroup and AddGroupToGroup.
                    sw.Write(group.GroupName + ":");
                }
            }
        }

        public static class ParseLine
        {
            public static string[] GetMembersFromGroupLine(string groupLine)
            {
                string[] parts = groupLine.Split(
                   ":".ToCharArray(),
                   StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length == 0 || groupLine.IndexOf(":") < 0)
                    throw new CmException(
                        "UP_CORRUPT_GROUP_INFO",
                        groupLine);

                string[] result = new string[parts.Length - 1];
                Array.Copy(parts, 1, result, 0, parts.Length - 1);
                return result;
            }

            /// <summary>
            /// Expects a non-empty member; members from GetMembersFromGroupLine never are, because
            /// empty pieces are dropped.
            /// </summary>
            internal static bool IsGroup(string member)
            {
                if (member[0] == GROUP_PREFFIX)
                    return true;

                return false;
            }

            /// <summary>
            /// Returns the text before the first ':', or the whole line when ':' is missing or
            /// first. Example: dev:ann: gives dev, while :ann: is returned whole. A null line makes
            /// IndexOf throw, and that becomes UP_CORRUPT_GROUP_INFO.
            /// </summary>
            internal static string GetGroupNameFromGroupLine(string groupLine)
            {
                try
                {
                    if (groupLine.IndexOf(":") > 0)
                        return groupLine.Substring(0, groupLine.IndexOf(":"));

                    return groupLine;
                }
                catch
                {
                    throw new CmException(
                        "UP_CORRUPT_GROUP_INFO",
                        groupLine);
                }
            }

            internal static string ReplaceUserInGroupLine(
                string oldUserName,
                string newUserName,
                string groupLine)
            {
                StringBuilder newLine = new StringBuilder();
                newLine.Append(GetGroupNameFromGroupLine(groupLine));
                newLine.Append(":");

                foreach (string member in GetMembersFromGroupLine(groupLine))
                {
                    if (string.Compare(member, oldUserName, true) == 0)
                        newLine.Append(newUserName);
                    else
                        newLine.Append(member);

                    newLine.Append(":");
                }

                return newLine.ToString();
            }

            internal static bool GroupContainsMember(
                string groupLine,
                string name,
                bool bIsgroup)
            {
                if (bIsgroup)
                    return GroupContainsGroup(groupLine, name);

                return GroupContainsUser(groupLine, name);
            }

            /// <summary>
            /// Only members without the '@' prefix are compared, ignoring case, so a user and a
            /// group with the same name never match each other.
            /// </summary>
            internal static bool GroupContainsUser(
                string groupLine,
                string userName)
            {
                foreach (string member in GetMembersFromGroupLine(groupLine))
                {
                    if (member[0] != GROUP_PREFFIX &&
                        string.Compare(
                        GetCleanMember(member, false),
                        userName, true) == 0)
                        return true;
                }

                return false;
            }

            internal static bool GroupContainsGroup(
                string groupLine,
                string groupToSearch)
            {
                foreach (string member in GetMembersFromGroupLine(groupLine))
                {
                   if (member[0] == GROUP_PREFFIX &&
                        string.Compare(
                        GetCleanMember(member, true),
                        groupToSearch,
                        true) == 0)
                        return true;
                }

                return false;
            }

            /// <summary>
            /// For a group the first character, the '@' prefix, is dropped; a user name is returned
            /// unchanged.
            /// </summary>
            internal static string GetCleanMember(string member, bool bIsGroup)
            {
                if (bIsGroup)
                    return member.Substring(1);

                return member;
            }
        }
    }
}
