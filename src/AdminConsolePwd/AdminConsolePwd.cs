/*
 * Sets the admin console password from the command line, with Run turning any exception into a
 * printed message and stack trace and exit code -1. UpdatePassword checks that the default web
 * admin config file can be written, parses the arguments, and prints usage and returns -1 on bad
 * input. Otherwise it stores the ciphered password and returns 0.
 */
using Codice.LogWrapper;

namespace AdminConsolePwd
{
    public class AdminConsolePwd
    {
        public static int Run(string[] args)
        {
            try 
            {
                return UpdatePassword(args);
            } 
            catch (System.Exception ex)
            {
                System.Console.WriteLine("ERROR:{0}", ex.Message);
                System.Console.WriteLine("StackTrace:{0}", ex.StackTrace);
                return -1;
            }
        }

        static int UpdatePassword(string[] args)
        {
            string configurationFile = Codice.CM.Server.ConfigFiles
                .DefaultWebAdminConfFile;

            // Runs before the arguments are parsed, so a missing or locked file fails even when
            // the arguments are wrong.
            CheckWriteAccess(configurationFile);

            UserOptions userOptions = UserOptions.Get(args);

            if (userOptions.HasErrors())
            {
                PrintUsage();
                return -1;
            }

            AdminPassStorage.StorePassword(userOptions.AdminPass, configurationFile);

            return 0;
        }
        
        static void CheckWriteAccess(string configurationFile)
        {
            // FileMode.Open throws if the file does not exist, and the handle is closed at once
            // because only the check matters.
            System.IO.File.Open(configurationFile,
                System.IO.FileMode.Open,
                System.IO.FileAccess.ReadWrite).Close();
        }

        static void PrintUsage()
        {
            System.Console.Write(USAGE);
        }

        const string USAGE =
@"
    Usage:  plasticd adminpwd --pwd=<admin_password>

    Example:

        plasticd adminpwd --pwd=mypassword
";
    }
}
