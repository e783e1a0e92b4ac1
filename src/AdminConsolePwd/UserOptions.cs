/*
 * Parses arguments of the form name=value, where only --pwd is known, and stores its value as
 * AdminPass. Any malformed or unknown argument sets an error flag, and HasErrors also reports an
 * error when the password is empty.
 */
using System;
namespace AdminConsolePwd
{
    internal class UserOptions
    {
        internal string AdminPass { get; private set; }

        internal static UserOptions Get(string[] arguments)
        {
            return new UserOptions(arguments);
        }

        internal bool HasErrors()
        {
            // With no arguments at all, AdminPass stays null, and that counts as an error.
            return mHasError || String.IsNullOrEmpty(AdminPass);
        }

        UserOptions(string[] arguments)
        {
            foreach (string argument in arguments)
            {
                // Splitting on every '=' rejects a value that contains '=', e.g. --pwd=a=b splits
                // into three parts.
                string[] nameAndValue = argument.Split(
                    ARGUMENT_SPLITTER, StringSplitOptions.None);

                if (nameAndValue.Length != 2)
                {
                    mHasError = true;
                    return;
                }

                try
                {
                    StoreArgument(nameAndValue[0], nameAndValue[1]);
                }
                catch
                {
                    mHasError = true;
                    break;
                }
            }
        }

        void StoreArgument(string name, string value)
        {
            switch (name)
            {
                case ARG_PASS:
                    AdminPass = value;
                    break;

                default:
                    // An unknown name sets the flag but the loop keeps going, and a repeated --pwd
                    // keeps the last value.
                    mHasError = true;
                    break;
            }
        }

        bool mHasError = false;

        const char ARGUMENT_SPLITTER = '=';
        const string ARG_PASS = "--pwd";
    }
}
