/*
 * Checks whether a span of a rule string is free of characters invalid in a path, a file name or
 * an extension. Each character set starts from the platform list in System.IO.Path plus the
 * wildcards '*' and '?', is built on first use and cached in a field, so one instance reuses its
 * arrays across calls. The name set also holds '/', and the extension set is the name set plus
 * '.'.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.Commands.Matcher
{
    public class PathValidator
    {
        /// <summary>
        /// Checks from start to the end of the string; start equal to the length checks nothing and
        /// returns true, a larger start makes IndexOfAny throw.
        /// </summary>
        internal bool IsValidPath(string rule, int start)
        {
            return IsValidPath(rule, start, rule.Length - start);
        }

        internal bool IsValidPath(string rule, int start, int count)
        {
            return rule.IndexOfAny(
                GetInvalidPathChars(), start, count) == -1;
        }

        internal bool IsValidName(string rule, int start)
        {
            return IsValidName(rule, start, rule.Length - start);
        }

        internal bool IsValidName(string rule, int start, int count)
        {
            return rule.IndexOfAny(
                GetInvalidNameChars(), start, count) == -1;
        }

        /// <summary>
        /// Rejects any '.' after start as well as the name characters, so "txt" passes and "tar.gz"
        /// fails.
        /// </summary>
        internal bool IsValidExtension(string rule, int start)
        {
            return rule.IndexOfAny(
                GetInvalidExtensionChars(), start) == -1;
        }

        char[] GetInvalidNameChars()
        {
            if (mInvalidNameChars == null)
            {
                // '*', '?' and '/' are added only when missing, so no character appears twice.
                List<char> invalidNameChars = new List<char>(Path.GetInvalidFileNameChars());
                if (!invalidNameChars.Contains('*'))
                    invalidNameChars.Add('*');
                if (!invalidNameChars.Contains('?'))
                    invalidNameChars.Add('?');
                if (!invalidNameChars.Contains('/'))
                    invalidNameChars.Add('/');
                invalidNameChars.Reverse();
                mInvalidNameChars = invalidNameChars.ToArray();
            }
            return mInvalidNameChars;
        }

        /// <summary>
        /// Same construction as the name set without the added '/', so path separators stay allowed
        /// in a path.
        /// </summary>
        char[] GetInvalidPathChars()
        {
            if (mInvalidPathChars == null)
            {
                List<char> invalidNameChars = new List<char>(Path.GetInvalidPathChars());
                if (!invalidNameChars.Contains('*'))
                    invalidNameChars.Add('*');
                if (!invalidNameChars.Contains('?'))
                    invalidNameChars.Add('?');
                invalidNameChars.Reverse();
                mInvalidPathChars = invalidNameChars.ToArray();
            }
            return mInvalidPathChars;
        }

        char[] GetInvalidExtensionChars()
        {
            if (mInvalidExtensionChars == null)
            {
                var invalidChars = GetInvalidNameChars();
                // Slot 0 holds '.', followed by a copy of every name character.
                mInvalidExtensionChars = new char[invalidChars.Length + 1];
                mInvalidExtensionChars[0] = '.';
                System.Array.Copy(invalidChars, 0, mInvalidExtensionChars, 1, invalidChars.Length);
            }
            return mInvalidExtensionChars;
        }

        private char[] mInvalidPathChars;
        private char[] mInvalidNameChars;
        private char[] mInvalidExtensionChars;
	}
}
