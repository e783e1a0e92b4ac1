/*
 * Static guard helpers that throw when an argument or value fails a check and return silently
 * otherwise. The Check* methods throw argument exceptions or CmException, while most Assert*
 * methods throw a plain Exception with a fixed or caller-supplied message. The overloads without a
 * message delegate to the ones that take one, and AssertTrue and AssertFalse both end in
 * AssertBoolean.
 */
using System;

namespace Codice.CM.Common
{
    public class CmAssert
    {
        #region Class Methods

        /// <summary>
        /// A null array returns without checking anything. In C#, a call with a single null literal
        /// binds to the array itself, so CheckForNullParams(null) does not throw. The thrown
        /// ArgumentNullException carries "Argument number i" as its parameter name, where i is the
        /// zero-based position; for example, a null third argument gives "Argument number 2".
        /// </summary>
        public static void CheckForNullParams(params object[] paramsToCheck)
        {
            if (paramsToCheck == null)
                return;

            for (int i = 0; i < paramsToCheck.Length; ++i)
            {
                if (paramsToCheck[i] == null)
                    throw new ArgumentNullException("Argument number " + i);
            }
        }

        public static void CheckForNullParam(object paramToCheck)
        {
            if (paramToCheck != null)
                return;

            throw new ArgumentNullException();
        }

        /// <summary>
        /// Only -1 is treated as invalid, so other negative values pass. The exception carries the
        /// position as its parameter name and the offending value as ActualValue.
        /// </summary>
        public static void CheckForInvalidIds(params long[] idsToCheck)
        {
            if (idsToCheck == null)
                return;

            for (int i = 0; i < idsToCheck.Length; ++i)
            {
                if (idsToCheck[i] == -1)
                    throw new ArgumentOutOfRangeException("Argument number " + i, idsToCheck[i], "Invalid Id");
            }
        }

        /// <summary>
        /// Unlike CheckNull, this throws a CmException whose message id and arguments are only
        /// turned into text later, by CmException.Message.
        /// </summary>
        public static void CheckCmNull(object target, string cmExceptionId, params object[] arguments)
        {
            if (target != null)
                return;

            throw new CmException(cmExceptionId, arguments);
        }

        /// <summary>
        /// exceptionMsg is a string.Format pattern filled from arguments, so any literal braces in
        /// it must be doubled.
        /// </summary>
        public static void CheckNull(object target, string exceptionMsg, params object[] arguments)
        {
            if (target != null)
                return;

            throw new Exception(string.Format(exceptionMsg, arguments));
        }

        public static void CheckForEmptyStringParam(string param)
        {
            AssertForEmptyString(param);
        }

        /// <summary>
        /// Null counts as empty here, so both null and "" throw ArgumentException.
        /// </summary>
        public static void AssertForEmptyString(string param)
        {
            if (!string.IsNullOrEmpty(param))
                return;

            throw new ArgumentException("AssertForNullParams has found an empty string.");
        }

        /// <summary>
        /// Follows the same null-array rule as CheckForNullParams, but throws a plain Exception
        /// that does not report the position.
        /// </summary>
        public static void AssertForNullParams(params object[] paramsToCheck)
        {
            if (paramsToCheck == null)
                return;

            foreach (object paramToCheck in paramsToCheck)
            {
                if (paramToCheck == null)
                    throw new Exception("AssertForNullParams has found a null param.");
            }
        }

        public static void AssertIsNotNull(object target)
        {
            AssertIsNotNull(target, string.Empty);
        }

        /// <summary>
        /// A null or empty message falls back to a fixed text.
        /// </summary>
        public static void AssertIsNotNull(object target, string message)
        {
            if (target != null)
                return;

            if (string.IsNullOrEmpty(message))
                throw new Exception("AssertIsNotNull has found a null object");
            else
                throw new Exception(message);
        }

        public static void AssertIsNull(object target, string message)
        {
            if (target == null)
                return;

            if (string.IsNullOrEmpty(message))
                throw new Exception("AssertIsNull has found a not null object.");
            else
                throw new Exception(message);
        }

        public static void AssertTrue(bool bCheck)
        {
            AssertTrue(bCheck, "AssertTrue has found a negative condition.");
        }

        public static void AssertTrue(bool bCheck, string message)
        {
            AssertBoolean(bCheck, message);
        }

        public static void AssertFalse(bool bCheck)
        {
            AssertFalse(bCheck, "AssertFalse has found a positive condition.");
        }

        public static void AssertFalse(bool bCheck, string message)
        {
            AssertBoolean(!bCheck, message);
        }

        private static void AssertBoolean(bool bEquals, string message)
        {
            if (bEquals)
                return;

            throw new Exception(message);
        }

        /// <summary>
        /// Equality is decided by expected.Equals, so the override on the expected value's type
        /// wins. Two nulls count as equal, and one null against a non-null value fails.
        /// </summary>
        public static void AssertAreEqual(object expected, object actual, string message)
        {
            // Check for both nulls.
            if (expected == null && actual == null)
                return;

            // Check for one of them.
            if (expected == null || actual == null)
                throw new Exception(message);

            if (!expected.Equals(actual))
                throw new Exception(message);
        }

        #endregion
    }
}
