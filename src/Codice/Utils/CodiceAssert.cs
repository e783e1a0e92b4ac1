/*
 * Guard helpers that throw a plain Exception when a check fails and return silently otherwise. The
 * message is built with string.Format(exceptionMessageFormat, par) only on failure, so callers pay
 * no formatting cost on success.
 */
using System;
using System.Collections;

namespace Codice.Utils
{
    public class CodiceAssert
    {
        public static void IsNotNull(
            object target, string exceptionMessageFormat, params object[] par)
        {
            if (target == null)
                throw new Exception(string.Format(exceptionMessageFormat, par));
        }

        public static void IsTrue(
            bool condition, string exceptionMessageFormat, params object[] par)
        {
            if (!condition)
                throw new Exception(string.Format(exceptionMessageFormat, par));
        }

        public static void IsUsableString(
            string target, string exceptionMessageFormat, params object[] par)
        {
            // Null and "" fail, but a whitespace-only string passes.
            if (target == null || target == string.Empty)
                throw new Exception(string.Format(exceptionMessageFormat, par));
        }

        public static void IsUsableCollection(
            IList target, string exceptionMessageFormat, params object[] par)
        {
            // A null list or a list with no items fails.
            if (target == null || target.Count == 0)
                throw new Exception(string.Format(exceptionMessageFormat, par));
        }
    }
}
