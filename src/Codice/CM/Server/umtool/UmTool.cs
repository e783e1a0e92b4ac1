/*
 * Entry point of the user-management console tool. It sets the message language, then treats a
 * missing first argument or a help alias as a request for the command table. Otherwise it resolves
 * args[0] through CommandManager and hands the remaining arguments to that command's Execute,
 * whose value it returns. Every failure path returns -1.
 */
using System;

namespace Codice.CM.Server.umtool
{
    public class UmTool
    {
        public static int Run(string[] args)
        {
            try
            {
                InitLocalization();

                if (!CheckArguments(args))
                {
                    return -1;
                }

                BaseCommand command = CommandManager.Get().GetCommand(args[0]);

                if (command == null)
                {
                    Console.WriteLine(UmToolLocalization.GetString(
                        UmToolLocalization.Name.UnknownCommand), args[0]);
                    return -1;
                }

                // Drops the command name. For example, ["cu", "bob", "x"] becomes ["bob", "x"],
                // and a lone command name leaves an empty array.
                string[] commandParameters = new string[args.Length - 1];
                Array.Copy(args, 1, commandParameters, 0, args.Length - 1);

                int result = command.Execute(commandParameters);

                // The restart notice is printed only for commands flagged RequiresServerRestart,
                // and only after they return 0.
                if (command.RequiresServerRestart && result == 0)
                {
                    Console.WriteLine(UmToolLocalization.GetString(
                        UmToolLocalization.Name.ServerRestartRequired));
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any exception is printed and mapped to -1, including one thrown while
                // CommandManager first builds its command objects.
                Console.WriteLine(ex.Message);
                return -1;
            }
        }

        static void InitLocalization()
        {
            string userLanguage = null;

            try
            {
                userLanguage = ServerConf.Get().GetLanguage();
            }
            catch
            {
                // If the server configuration cannot be read, an empty language string is passed
                // on instead of ending the run.
                userLanguage = string.Empty;
            }

            UmToolLocalization.SetLanguage(userLanguage);
        }

        /// <summary>
        /// Returns false after showing help, so Run exits with -1 even for an explicit help
        /// request. Aliases match case-insensitively, so "--HELP" counts as an alias. Plain "help"
        /// is not an alias and goes to the registered help command instead.
        /// </summary>
        static bool CheckArguments(string[] args)
        {
            if (args.Length == 0)
            {
                ShowHelp();
                return false;
            }

            foreach (string help in helpConstants)
            {
                if (string.Compare(help, args[0], true) == 0)
                {
                    ShowHelp();
                    return false;
                }
            }

            return true;
        }

        static void ShowHelp()
        {
            Console.WriteLine(UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpIntroduction));

            string header = string.Format("{0}\t{1}",
                CommandWithName.Pretty(UmToolLocalization.GetString(
                    UmToolLocalization.Name.LongName),
                    CommandWithName.MAX_LONGCOMMAND_LENGTH),
                CommandWithName.Pretty(UmToolLocalization.GetString(
                    UmToolLocalization.Name.ShortName),
                    CommandWithName.MAX_SHORTCOMMAND_LENGTH));
            // The dashed rule is five characters longer than the header text, with the tab counted
            // as one character.
            string underline = new string('-', header.Length + 5);
            Console.WriteLine("{0}\n{1}", header, underline);

            CommandWithName[] commands = CommandManager.Get().GetCommandList();

            foreach (CommandWithName command in commands)
            {
                Console.WriteLine("{0}\t{1}", command.PrettyLongName, command.PrettyShortName);
            }

            Console.WriteLine(UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpEnd));
        }

        static string[] helpConstants = new string[]
        {"?", "-?", "/help", "-h", "-help", "--help"};
    }
}
