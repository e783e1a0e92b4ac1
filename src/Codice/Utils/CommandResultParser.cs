/*
 * Throws when a command's exit code is nonzero. The message is the output, plus the error text on
 * a new line, followed by "errorcode N". A zero code returns without looking at the text.
 */
using System;

namespace Codice.Utils
{
    public class CommandResultParser
    {
        public static void CheckCommandResult(
            string[] command, ProcessResult result)
        {
            string output = result.Output;

            // Error text is appended after a CRLF only when it is non-empty, which is why
            // ProcessResult never holds null.
            if (result.Error != string.Empty)
                output += "\r\n" + result.Error;

            CheckCommandResult(command, output, result.ErrorCode);
        }

        public static void CheckCommandResult(
            string[] command, string output, int result)
        {
            if (result == 0)
                return;

            string msg = string.Format(
                "{0} errorcode {1}", output, result);

            throw new Exception(msg);
        }
    }
}
