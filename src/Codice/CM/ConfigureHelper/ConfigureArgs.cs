/*
 * Parses command-line arguments of the form --key=value into a dictionary that callers read by
 * key. BuildFromCla is the only way to fill an instance: it runs each raw string through the
 * nested Argument parser and adds the result to mArgs. Any malformed argument, duplicate key or
 * other exception prints a localized message to the console and makes the whole build return null,
 * so a caller either gets every argument or none.
 */
using System.Collections.Generic;

namespace Codice.CM.ConfigureHelper
{
    public class ConfigureArgs
    {
        public int Count { get { return mArgs.Count; } }

        /// <summary>
        /// Null from Argument.Build or an exception (for example Dictionary.Add throwing on a
        /// repeated key such as "--a=1 --a=2") prints a message and returns null for the whole set.
        /// An empty array gives an empty instance with Count 0.
        /// </summary>
        public static ConfigureArgs BuildFromCla(string[] cliArgs)
        {
            ConfigureArgs result = new ConfigureArgs();

            foreach (string arg in cliArgs)
            {
                try
                {
                    Argument parsedArg = Argument.Build(arg);

                    if (parsedArg == null)
                    {
                        System.Console.WriteLine(ConfigureHelperLocalization.GetString(
                            ConfigureHelperLocalization.Name.InvalidParameter, arg));
                        return null;
                    }

                    result.mArgs.Add(parsedArg.Key, parsedArg.Value);
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine("{0}{1}", 
                        ConfigureHelperLocalization.GetString(ConfigureHelperLocalization.Name.MsgError),
                        Common.Localization.GetCorrectExceptionMessage(ex.Message));

                    return null;
                }
            }

            return result;
        }

        /// <summary>
        /// Lookup uses the default case-sensitive string comparer, so "Server" and "server" are
        /// different keys; a missing key returns null rather than throwing.
        /// </summary>
        public string Get(string key)
        {
            string result;
            if (mArgs.TryGetValue(key, out result))
                return result;

            return null;
        }

        private Dictionary<string, string> mArgs = new Dictionary<string, string>();

        private class Argument
        {
            internal readonly string Key;
            internal readonly string Value;

            private const string ARG_PREFIX = "--";

            /// <summary>
            /// The key runs from after "--" up to the first '=', and the value is everything after
            /// it. For example, "--a=b=c" gives key "a" and value "b=c", "--a=" gives an empty
            /// value, and "--=x" or "-a=b" is rejected with null.
            /// </summary>
            internal static Argument Build(string arg)
            {
                if (string.IsNullOrEmpty(arg) || !arg.StartsWith(ARG_PREFIX))
                    return null;

                int iEqChar = arg.IndexOf('=');
                if (iEqChar == -1)
                    return null;

                string key = arg.Substring(ARG_PREFIX.Length, iEqChar - ARG_PREFIX.Length);
                if (key == string.Empty)
                    return null;

                string value = arg.Substring(iEqChar + 1);

                return new Argument(key, value);
            }

            private Argument(string key, string value)
            {
                Key = key;
                Value = value;
            }
        }
    }
}
