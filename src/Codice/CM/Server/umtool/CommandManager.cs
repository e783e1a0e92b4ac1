/*
 * Keeps one registry that maps each command's long and short name to a single shared command
 * object. The tool's entry point uses it to resolve args[0], and the help screen uses it to list
 * every command. The registry is built once, in the private constructor, the first time Get is
 * called. RegisterCommands fills the table, GetCommand resolves a name, and GetCommandList returns
 * the distinct entries sorted by long name, which CommandWithName.Pretty pads into columns.
 */
using System;
using System.Collections;

namespace Codice.CM.Server.umtool
{
    public class CommandManager
    {
        /// <summary>
        /// Creates the instance lazily on the first call, which also constructs all fifteen command
        /// objects. Later calls return that same instance.
        /// </summary>
        public static CommandManager Get()
        {
            if (mInstance == null)
            {
                mInstance = new CommandManager();
            }
            return mInstance;
        }

        private static CommandManager mInstance;

        /// <summary>
        /// Keys are both short and long names and values are CommandWithName entries, so each entry
        /// sits under two keys. Lookups are case-sensitive because the Hashtable uses default
        /// string equality.
        /// </summary>
        Hashtable mCommands = new Hashtable();

        CommandManager()
        {
            RegisterCommands();
        }

        /// <summary>
        /// The constructor arguments are long name, then short name, then command. Every name must
        /// be distinct across all registrations, because RegisterCommand adds both names as keys
        /// and Hashtable.Add throws on a duplicate key, which would make the first Get fail.
        /// </summary>
        void RegisterCommands()
        {
            CommandWithName create_user = new CommandWithName(
                "createuser",
                "cu",
                new CreateUserCommand());

            RegisterCommand(create_user);

            CommandWithName create_group = new CommandWithName(
                "creategroup",
                "cg",
                new CreateGroupCommand());

            RegisterCommand(create_group);

            CommandWithName remove_user = new CommandWithName(
                "removeuser",
                "rmu",
                new DeleteUserCommand());

            RegisterCommand(remove_user);

            CommandWithName rename_user = new CommandWithName(
                "renameuser",
                "rnu",
                new RenameUserCommand());

            RegisterCommand(rename_user);

            CommandWithName remove_group = new CommandWithName(
                "removegroup",
                "rmg",
                new DeleteGroupCommand());

            RegisterCommand(remove_group);

            CommandWithName rename_group = new CommandWithName(
                "renamegroup",
                "rng",
                new RenameGroupCommand());

            RegisterCommand(rename_group);

            CommandWithName add_user_togroup = new CommandWithName(
                "addusertogroup",
                "autg",
                new AddUserToGroupCommand());

            RegisterCommand(add_user_togroup);

            CommandWithName add_group_togroup = new CommandWithName(
                "addgrouptogroup",
                "agtg",
                new AddGroupToGroupCommand());

            RegisterCommand(add_group_togroup);

            CommandWithName remove_user_fromgroup = new CommandWithName(
                "removeuserfromgroup",
                "rmufg",
                new DeleteUserFromGroupCommand());

            RegisterCommand(remove_user_fromgroup);

            CommandWithName remove_group_fromgroup = new CommandWithName(
                "removegroupfromgroup",
                "rmgfg",
                new DeleteGroupFromGroupCommand());

            RegisterCommand(remove_group_fromgroup);

            CommandWithName change_user_password = new CommandWithName(
                "changeuserpassword",
                "passwd",
                new ChangeUserPasswordCommand());

            RegisterCommand(change_user_password);

            CommandWithName list_users = new CommandWithName(
                "listusers",
                "lu",
                new ListUsersCommand());

            RegisterCommand(list_users);

            CommandWithName list_groups = new CommandWithName(
                "listgroups",
                "lg",
                new ListGroupsCommand());

            RegisterCommand(list_groups);

            CommandWithName list_group_members = new CommandWithName(
                "listmembersfromgroup",
                "lmfg",
                new ListGroupMembersCommand());

            RegisterCommand(list_group_members);

            CommandWithName help = new CommandWithName(
                "help",
                "hlp",
                new HelpCommand());

            RegisterCommand(help);
        }

        public BaseCommand GetCommand(string commandName)
        {
            // Either name works. For example, "cu" and "createuser" both return the same
            // CreateUserCommand instance. An unknown name yields null, which callers report as an
            // unknown command.
            CommandWithName command = mCommands[commandName] as CommandWithName;
            if (command != null)
            {
                return command.Command;
            }
            return null;
        }

        void RegisterCommand(CommandWithName command)
        {
            // Both keys point to the same entry object, which GetCommandList relies on to drop
            // duplicates by reference.
            mCommands.Add(command.ShortName, command);
            mCommands.Add(command.LongName, command);
        }

        public CommandWithName[] GetCommandList()
        {
            ArrayList commands = new ArrayList();
            // Values yields each entry twice, once per key. Contains compares by reference because
            // CommandWithName does not override Equals, so each entry is kept once.
            foreach (CommandWithName command in mCommands.Values)
            {
                if (!commands.Contains(command))
                {
                    commands.Add(command);
                }
            }

            // Hashtable order is unspecified, so sorting by long name gives the help table a
            // stable alphabetical order.
            commands.Sort(new CommandComparer());

            return (CommandWithName[])commands.ToArray(typeof(CommandWithName));
        }
    }

    /// <summary>
    /// Pairs a command object with its long and short names and pads those names into fixed-width
    /// columns for the help table.
    /// </summary>
    public class CommandWithName
    {
        public string ShortName;
        public string LongName;
        public BaseCommand Command;

        public CommandWithName(string longName, string shortName, BaseCommand command)
        {
            ShortName = shortName;
            LongName = longName;
            Command = command;
        }

        public string PrettyLongName
        {
            get
            {
                return Pretty(LongName, MAX_LONGCOMMAND_LENGTH);
            }
        }

        public string PrettyShortName
        {
            get
            {
                return Pretty(ShortName, MAX_SHORTCOMMAND_LENGTH);
            }
        }

        /// <summary>
        /// Pads with trailing spaces up to width, and returns a longer name unchanged, so its
        /// column widens. For example, "lu" at width 4 becomes "lu" plus two spaces, while "passwd"
        /// (6 characters) stays as is. "listmembersfromgroup" is exactly 20 characters, so it gets
        /// zero blanks.
        /// </summary>
        public static string Pretty(string command, int width)
        {
            if (width < command.Length)
            {
                return command;
            }

            string blanks = new string(' ', width - command.Length);
            return String.Concat(command, blanks);
        }

        /// <summary>
        /// These widths are used for the command rows and, in UmTool.ShowHelp, for the header, so
        /// the header and rows line up.
        /// </summary>
        public static int MAX_LONGCOMMAND_LENGTH = 20;
        public static int MAX_SHORTCOMMAND_LENGTH = 4;
    }

    /// <summary>
    /// Orders entries by LongName using string.CompareTo, which is culture-sensitive.
    /// </summary>
    class CommandComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            CommandWithName commandX = (CommandWithName)x;
            CommandWithName commandY = (CommandWithName)y;
            return commandX.LongName.CompareTo(commandY.LongName);
        }
    }
}
