/*
 * Console helpers: reads a password without echoing its characters, and picks a usable output
 * width from the console window.
 */
using System;
using System.Collections.Generic;

namespace Codice.Utils
{
    public class ConsoleUtils
    {
        /// <summary>
        /// Blocks until Enter is pressed; the returned text never includes the Enter key itself.
        /// </summary>
        public static string ReadPassword()
        {
            return DoReadPassword();
        }

        static string DoReadPassword()
        {
            // Each typed character is pushed so Backspace can drop the most recent one; ToArray
            // yields them newest first, hence the reversal before joining, e.g. keys a, b, c give
            // "abc".
            Stack<string> passwordStack = new Stack<string>();
            ConsoleKeyInfo keyInfo = Console.ReadKey(true);

            while (keyInfo.Key != ConsoleKey.Enter)
            {
                if (keyInfo.Key == ConsoleKey.Backspace)
                {
                    if (passwordStack.Count > 0)
                    {
                        // Backspace only acts while characters remain, moving the cursor back,
                        // blanking the star and moving back again.
                        Console.SetCursorPosition(Console.CursorLeft - 1, Console.CursorTop);
                        Console.Write(" ");
                        Console.SetCursorPosition(Console.CursorLeft - 1, Console.CursorTop);
                        passwordStack.Pop();
                    }
                }
                else
                {
                    Console.Write("*");
                    passwordStack.Push(keyInfo.KeyChar.ToString());
                }

                keyInfo = Console.ReadKey(true);
            }

            Console.Write(Environment.NewLine);

            string[] passwordArray = passwordStack.ToArray();
            Array.Reverse(passwordArray);
            return string.Join(string.Empty, passwordArray);
        }

        /// <summary>
        /// Example: width 100, padding 5 gives 95; width 12, padding 5 gives 7, which is at most
        /// 10, so 80 is returned.
        /// </summary>
        public static int GetMaxConsoleWidth(int padding)
        {
            int result = Console.WindowWidth - padding;

            if (result <= MIN_CONSOLE_WIDTH)
                return DEFAULT_CONSOLE_WIDTH;

            return result;
        }

        private const int MIN_CONSOLE_WIDTH = 10;
        private const int DEFAULT_CONSOLE_WIDTH = 80;
    }
}
