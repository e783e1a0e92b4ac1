/*
 * Defines the commands the tool dispatches. Each one checks its own argument array (the
 * command-line words after the command name), calls the user and group management API on the users
 * and groups files, prints any exception message, and returns 0 on success or -1 on failure.
 * BaseCommand supplies the exact-count, non-empty argument check and the two file paths.
 * RequireServerRestartBaseCommand only turns on the restart flag that UmTool.Run reads after
 * success; the commands that change users or groups derive from it, while the list and help
 * commands do not.
 */
using System;
using System.Collections.Generic;

using COAPI = Codice.CM.Server.UpProvider;

namespace Codice.CM.Server.umtool
{
    public abstract class BaseCommand
    {
        /// <summary>
        /// Requires exactly expectedNumberOfArguments entries and rejects any empty string. For
        /// example, ["bob", ""] fails when 2 are expected. With 0 expected, only an empty array
        /// passes.
        /// </summary>
        public virtual bool CheckArguments(string[] args, int expectedNumberOfArguments)
        {
            if (expectedNumberOfArguments != args.Length)
            {
                return false;
            }

            foreach (string argument in args)
            {
                if (argument == string.Empty)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// UmTool.Run reads this after Execute returns 0 to decide whether to print the restart
        /// notice.
        /// </summary>
        public virtual bool RequiresServerRestart { get { return false; } }

        public abstract int Execute(string[] args);
        public abstract string GetHelp();

        /// <summary>
        /// These are instance initializers, so each command object reads both paths when it is
        /// constructed. CommandManager constructs all commands on its first Get, so an exception
        /// here surfaces from that call.
        /// </summary>
        protected string mUsersFile = COAPI.ProviderConfiguration.GetUsersFile();
        protected string mGroupsFile = COAPI.ProviderConfiguration.GetGroupsFile();
    }

    /// <summary>
    /// Marks commands whose changes need a server restart. It adds no behaviour beyond the flag.
    /// </summary>
    public abstract class RequireServerRestartBaseCommand : BaseCommand
    {
        public override bool RequiresServerRestart { get { return true; } }
    }

    public class CreateUserCommand : RequireServerRestartBaseCommand
    {
        /// <summary>
        /// Expects two non-empty arguments, which are passed in order to the User constructor and
        /// then to CreateUser with the users file.
        /// </summary>
        public override int Execute(string[] args)
        {
            // On a wrong count or an empty argument, the command prints its own help text and
            // returns -1 before touching any file. The same guard opens every Execute below.
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                COAPI.User user = new COAPI.User(args[0], args[1]);
                COAPI.UserGroupManagement.CreateUser(user, mUsersFile);
            }
            catch (Exception ex)
            {
                // Exceptions from the management API are shown as their message only and turned
                // into -1. Every command below follows this pattern.
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpCreateUser);
        }
    }

    public class CreateGroupCommand : RequireServerRestartBaseCommand
    {
        /// <summary>
        /// Takes one group name and passes only the groups file.
        /// </summary>
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 1))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                COAPI.UserGroupManagement.CreateGroup(
                    new COAPI.Group(args[0]), mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpCreateGroup);
        }
    }

    public class DeleteUserCommand : RequireServerRestartBaseCommand
    {
        /// <summary>
        /// Takes one user name and passes both the users and groups files to DeleteUser.
        /// </summary>
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 1))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                COAPI.UserGroupManagement.DeleteUser(args[0], mUsersFile, mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpDeleteUser);
        }
    }

    public class RenameUserCommand : RequireServerRestartBaseCommand
    {
        /// <summary>
        /// Passes the two arguments in the order given, together with both files.
        /// </summary>
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                COAPI.UserGroupManagement.RenameUser(args[0], args[1], mUsersFile, mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpRenameUser);
        }
    }

    public class DeleteGroupCommand : RequireServerRestartBaseCommand
    {
        /// <summary>
        /// Only the groups file is passed here, whereas DeleteUserCommand passes both files.
        /// </summary>
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 1))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                COAPI.UserGroupManagement.DeleteGroup(args[0], mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpDeleteGroup);
        }
    }

    public class RenameGroupCommand : RequireServerRestartBaseCommand
    {
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                COAPI.UserGroupManagement.RenameGroup(args[0], args[1], mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpRenameGroup);
        }
    }

    public class AddUserToGroupCommand : RequireServerRestartBaseCommand
    {
        /// <summary>
        /// Passes the two arguments in the given order, together with both files.
        /// </summary>
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                COAPI.UserGroupManagement.AddUserToGroup(args[0], args[1],
                mUsersFile, mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpAddUserToGroup);
        }
    }

    public class AddGroupToGroupCommand : RequireServerRestartBaseCommand
    {
        /// <summary>
        /// The two arguments reach AddGroupToGroup in reverse order: the second command-line
        /// argument goes first. Only the groups file is passed.
        /// </summary>
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                COAPI.UserGroupManagement.AddGroupToGroup(args[1],
                    args[0], mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpAddGroupToGroup);
        }
    }

    public class DeleteUserFromGroupCommand : RequireServerRestartBaseCommand
    {
        /// <summary>
        /// Passes the two arguments in the given order, together with both files.
        /// </summary>
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                COAPI.UserGroupManagement.DeleteUserFromGroup(args[0], args[1], mUsersFile, mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpDeleteUserFromGroup);
        }
    }

    public class DeleteGroupFromGroupCommand : RequireServerRestartBaseCommand
    {
        /// <summary>
        /// As with AddGroupToGroupCommand, the second argument is passed first, and only the groups
        /// file is used.
        /// </summary>
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                COAPI.UserGroupManagement.DeleteGroupFromGroup(args[1], args[0], mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpDeleteGroupFromGroup);
        }
    }

    public class ChangeUserPasswordCommand : RequireServerRestartBaseCommand
    {
        public override int Execute(string[] args)
        {
            // Accepts either three arguments (user name, new password, repeated password) or none,
            // which switches to interactive prompts. Any other count, or three arguments with an
            // empty one, prints help and returns -1.
            if (!CheckArguments(args, 3) && !CheckArguments(args, 0))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                UserCredentials userCredentials = ReadUserCredentials(args);

                // In both modes the two password entries are compared before anything is written.
                // A mismatch prints a message and returns -1 without calling ResetUserPassword.
                if (userCredentials.NewPassword != userCredentials.RepeatedNewPassword)
                {
                    Console.WriteLine(UmToolLocalization.GetString(
                        UmToolLocalization.Name.PasswordMismatch));
                    return -1;
                }
                // Passes the repeated password, which equals the new one at this point.
                COAPI.UserGroupManagement.ResetUserPassword(
                    userCredentials.UserName, userCredentials.RepeatedNewPassword,
                    mUsersFile);
                Console.WriteLine(UmToolLocalization.GetString(
                    UmToolLocalization.Name.ResetOk));

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpChangeUserPassword);
        }

        /// <summary>
        /// Chooses the mode by count alone, since Execute has already limited args to three or
        /// zero.
        /// </summary>
        UserCredentials ReadUserCredentials(string[] args)
        {
            if (args.Length == 3)
            {
                return ReadUserPasswordConfigFromArguments(args);
            }
            return ReadInteractiveUserPassword();
        }

        UserCredentials ReadUserPasswordConfigFromArguments(string[] args)
        {
            UserCredentials result = new UserCredentials();
            result.UserName = args[0];
            result.NewPassword = args[1];
            result.RepeatedNewPassword = args[2];
            return result;
        }

        /// <summary>
        /// Values read here do not go through the non-empty check in CheckArguments. The password
        /// prompts pass a different last flag to GetValue than the user-name prompt does. Each
        /// password prompt is followed by a WriteLine that ends the line.
        /// </summary>
        UserCredentials ReadInteractiveUserPassword()
        {
            UserCredentials result = new UserCredentials();
            result.UserName = Codice.CM.ConfigureHelper.ConfigureHelper.GetValue(UmToolLocalization.GetString(
                UmToolLocalization.Name.Username), false, false);
            result.NewPassword = Codice.CM.ConfigureHelper.ConfigureHelper.GetValue(UmToolLocalization.GetString(
                UmToolLocalization.Name.NewPassword), false, true);
            Console.WriteLine();
            result.RepeatedNewPassword = Codice.CM.ConfigureHelper.ConfigureHelper.GetValue(UmToolLocalization.GetString(
                UmToolLocalization.Name.RepeatNewPassword), false, true);
            Console.WriteLine();
            return result;
        }

        /// <summary>
        /// Holds the three values gathered either from the arguments or from the prompts.
        /// </summary>
        class UserCredentials
        {
            internal string UserName;
            internal string NewPassword;
            internal string RepeatedNewPassword;
        }
    }

    public class ListUsersCommand : BaseCommand
    {
        public override int Execute(string[] args)
        {
            // Takes no arguments. Each returned name is printed on its own line, and an empty list
            // prints nothing but still returns 0.
            if (!CheckArguments(args, 0))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                List<string> users = COAPI.UserGroupManagement.GetUsers(null, mUsersFile);

                foreach (string user in users)
                {
                    Console.WriteLine(user);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpListUsers);
        }
    }

    public class ListGroupsCommand : BaseCommand
    {
        public override int Execute(string[] args)
        {
            // Takes no arguments and prints each group name from the groups file on its own line.
            if (!CheckArguments(args, 0))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                List<string> groups = COAPI.UserGroupManagement.GetGroups(null, mGroupsFile);

                foreach (string group in groups)
                {
                    Console.WriteLine(group);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpListGroups);
        }
    }

    public class ListGroupMembersCommand : BaseCommand
    {
        public override int Execute(string[] args)
        {
            // Takes one group name and needs both files. The Name of each member is printed, and
            // success returns 0 from inside the try block.
            if (!CheckArguments(args, 1))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                var members = COAPI.UserGroupManagement.GetGroupMembers(
                    args[0], mUsersFile, mGroupsFile);

                foreach (Codice.CM.Common.SecurityMember member in members)
                {
                    Console.WriteLine(member.Name);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpListGroupMembers);
        }
    }

    public class HelpCommand : BaseCommand
    {
        public override int Execute(string[] args)
        {
            // Expects exactly one command name, short or long. For example, "help cu" prints
            // CreateUserCommand's help text.
            if (!CheckArguments(args, 1))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                BaseCommand command = CommandManager.Get().GetCommand(args[0]);

                if (command == null)
                {
                    // An unknown name is reported by throwing, so it follows the same
                    // print-and-return -1 path as other failures.
                    string error = UmToolLocalization.GetString(
                        UmToolLocalization.Name.UnknownCommand, args[0]);
                    throw new Exception(error);
                }

                Console.WriteLine(command.GetHelp());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpHelp);
        }
    }
}
