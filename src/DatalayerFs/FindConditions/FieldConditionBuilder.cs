/*
 * Turns one query predicate into a typed test delegate that the row-level find conditions call
 * once per row. Each Build*Condition method resolves the operator with GetOperator and converts
 * the predicate's first solved value once, plus the second for Between. It returns a lambda that
 * captures those values, so each row costs only a comparison. String LIKE patterns go through
 * BuildLikeCondition, which picks an equality, Contains, StartsWith or EndsWith test where the
 * pattern allows, and otherwise compiles an anchored Regex. Operators a type does not handle end
 * in NotSupportedException, and unknown operator text ends in NotImplementedException from
 * GetOperator.
 */
using System;
using System.Text.RegularExpressions;

using Codice.CM.Common;

namespace DatalayerFs.FindConditions
{
    internal static class FieldConditionBuilder
    {
        internal static Func<int, bool> BuildIntCondition(Predicate predicate)
        {
            Operator op = GetOperator(predicate);
            // Convert.ToInt32 throws OverflowException when the solved value lies outside int
            // range, so an out-of-range constant fails here at build time rather than in a row
            // test.
            int expectedValue = Convert.ToInt32(predicate.Object1.SolvedValue);

            switch (op)
            {
                case Operator.Equal:
                    return (val) => val == expectedValue;
                case Operator.Distinct:
                    return (val) => val != expectedValue;
                case Operator.Lower:
                    return (val) => val < expectedValue;
                case Operator.LowerOrEqual:
                    return (val) => val <= expectedValue;
                case Operator.Greater:
                    return (val) => val > expectedValue;
                case Operator.GreaterOrEqual:
                    return (val) => val >= expectedValue;
                // Between is inclusive at both ends: with 10 and 20 the lambda accepts 10, 15 and
                // 20 and rejects 9 and 21.
                case Operator.Between:
                    long maxValue = Convert.ToInt64(predicate.Object2.SolvedValue);
                    return (val) => expectedValue <= val && val <= maxValue;
            }

            throw new NotSupportedException(
                string.Format(
                    "Integer operator {0} is not currently supported for {1}", 
                    predicate.Operator,
                    predicate.FieldName));
        }

        internal static Func<long, bool> BuildLongCondition(Predicate predicate)
        {
            Operator op = GetOperator(predicate);
            long expectedValue = Convert.ToInt64(predicate.Object1.SolvedValue);

            switch (op)
            {
                case Operator.Equal:
                    return (val) => val == expectedValue;
                case Operator.Distinct:
                    return (val) => val != expectedValue;
                case Operator.Lower:
                    return (val) => val < expectedValue;
                case Operator.LowerOrEqual:
                    return (val) => val <= expectedValue;
                case Operator.Greater:
                    return (val) => val > expectedValue;
                case Operator.GreaterOrEqual:
                    return (val) => val >= expectedValue;
                case Operator.Between:
                    long maxValue = (long)predicate.Object2.SolvedValue;
                    return (val) => expectedValue <= val && val <= maxValue;
            }

            throw new NotSupportedException(
                string.Format(
                    "Integer operator {0} is not currently supported for {1}", 
                    predicate.Operator,
                    predicate.FieldName));
        }

        internal static Func<string, bool> BuildStringCondition(Predicate predicate)
        {
            Operator op = GetOperator(predicate);
            // The cast throws InvalidCastException if the solved value is not a string.
            string expectedValue = (string)predicate.Object1.SolvedValue;

            switch (op)
            {
                // Equal and Distinct use the string == operator, which is ordinal and handles
                // null, so a null constant under Equal matches only null values.
                case Operator.Equal:
                    return (val) => val == expectedValue;
                case Operator.Distinct:
                    return (val) => val != expectedValue;
                // Null values count as lower than any constant, so Lower and LowerOrEqual accept
                // them while Greater, GreaterOrEqual and Between reject them. string.CompareTo
                // orders by the current culture, not ordinally.
                case Operator.Lower:
                    return (val) => val == null || val.CompareTo(expectedValue) < 0;
                case Operator.LowerOrEqual:
                    return (val) => val == null || val.CompareTo(expectedValue) <= 0;
                case Operator.Greater:
                    return (val) => val != null && val.CompareTo(expectedValue) > 0;
                case Operator.GreaterOrEqual:
                    return (val) => val != null && val.CompareTo(expectedValue) >= 0;
                case Operator.Between:
                    string maxValue = (string)predicate.Object2.SolvedValue;
                    return (val) => val != null && val.CompareTo(expectedValue) >= 0 && val.CompareTo(maxValue) <= 0;
                // LIKE uses only the first value; the pattern rules are in BuildLikeCondition.
                case Operator.Like:
                    return BuildLikeCondition(expectedValue);
            }

            throw new NotSupportedException(
                string.Format(
                    "String operator {0} is not currently supported for {1}", 
                    predicate.Operator,
                    predicate.FieldName));
        }

        internal static Func<Guid, bool> BuildGuidCondition(Predicate predicate)
        {
            Operator op = GetOperator(predicate);
            // Guid.Parse throws FormatException when the text is not a GUID, and the constant must
            // arrive as a string, not as a Guid object.
            Guid expectedValue = Guid.Parse((string)predicate.Object1.SolvedValue);

            switch (op)
            {
                case Operator.Equal:
                    return (val) => val == expectedValue;
                case Operator.Distinct:
                    return (val) => val != expectedValue;
                // Ordering comes from Guid.CompareTo, applied the same way in Between.
                case Operator.Lower:
                    return (val) => val.CompareTo(expectedValue) < 0;
                case Operator.LowerOrEqual:
                    return (val) => val.CompareTo(expectedValue) <= 0;
                case Operator.Greater:
                    return (val) => val.CompareTo(expectedValue) > 0;
                case Operator.GreaterOrEqual:
                    return (val) => val.CompareTo(expectedValue) >= 0;
                case Operator.Between:
                    Guid maxValue = Guid.Parse((string)predicate.Object2.SolvedValue);
                    return (val) => val.CompareTo(expectedValue) >= 0 && val.CompareTo(maxValue) <= 0;
            }

            throw new NotSupportedException(
                string.Format(
                    "Guid operator {0} is not currently supported for {1}", 
                    predicate.Operator,
                    predicate.FieldName));
        }

        /// <summary>
        /// Dates are compared as DateTime.Ticks, so the values passed to the returned delegate must
        /// be tick counts too, and the DateTimeKind of the constant plays no part.
        /// </summary>
        internal static Func<long, bool> BuildDateCondition(Predicate predicate)
        {
            Operator op = GetOperator(predicate);
            // The solved value must be a boxed DateTime; otherwise the cast throws
            // InvalidCastException.
            long expectedValue = ((DateTime)predicate.Object1.SolvedValue).Ticks;

            switch (op)
            {
                case Operator.Equal:
                    return (val) => val == expectedValue;
                case Operator.Distinct:
                    return (val) => val != expectedValue;
                case Operator.Lower:
                    return (val) => val < expectedValue;
                case Operator.LowerOrEqual:
                    return (val) => val <= expectedValue;
                case Operator.Greater:
                    return (val) => val > expectedValue;
                case Operator.GreaterOrEqual:
                    return (val) => val >= expectedValue;
                case Operator.Between:
                    long endDate = ((DateTime)predicate.Object2.SolvedValue).Ticks;
                    return (val) => expectedValue <= val && val <= endDate;
            }

            throw new NotSupportedException(
                string.Format(
                    "DateTime operator {0} is not currently supported for {1}", 
                    predicate.Operator,
                    predicate.FieldName));
        }

        internal static Func<bool, bool> BuildBooleanCondition(Predicate predicate)
        {
            Operator op = GetOperator(predicate);
            // Only the exact text "T" gives true. Any other text, such as "t" or "F", gives false,
            // and a value that is not a string makes the cast throw.
            bool expectedValue = ((string)predicate.Object1.SolvedValue) == "T";

            // Only Equal and Distinct are handled; ordering operators, Between and LIKE fall
            // through to the exception.
            switch (op)
            {
                case Operator.Equal:
                    return (val) => val == expectedValue;
                case Operator.Distinct:
                    return (val) => val != expectedValue;
            }

            throw new NotSupportedException(
                string.Format(
                    "Boolean operator {0} is not supported for {1}", 
                    predicate.Operator,
                    predicate.FieldName));
        }

        /// <summary>
        /// Between is checked before the operator text, so a between predicate resolves to Between
        /// whatever its Operator string holds. Comparison symbols must match exactly, while LIKE is
        /// accepted in any letter case; any other text, such as "&lt;&gt;", throws
        /// NotImplementedException.
        /// </summary>
        private static Operator GetOperator(Predicate predicate)
        {
            if (predicate.isBetween())
                return Operator.Between;

            if (predicate.Operator == "=")
                return Operator.Equal;
            if (predicate.Operator == "<=")
                return Operator.LowerOrEqual;
            if (predicate.Operator == "<")
                return Operator.Lower;
            if (predicate.Operator == ">=")
                return Operator.GreaterOrEqual;
            if (predicate.Operator == ">")
                return Operator.Greater;
            if (predicate.Operator.Equals("LIKE", StringComparison.OrdinalIgnoreCase))
                return Operator.Like;
            if (predicate.Operator == "!=")
                return Operator.Distinct;

            throw new NotImplementedException("Unknown operator: " + predicate.Operator);
        }

        /// <summary>
        /// Chooses the cheapest test the pattern allows. "abc" gives val == "abc", "%abc%" gives
        /// Contains("abc"), "%abc" gives EndsWith("abc") and "abc%" gives StartsWith("abc").
        /// Patterns such as "a_c" or "%a%c" fall back to a regex.
        /// </summary>
        private static Func<string, bool> BuildLikeCondition(string likePattern)
        {
            // A null or empty pattern matches only null or empty values.
            if (string.IsNullOrEmpty(likePattern))
                return (val) => string.IsNullOrEmpty(val);

            // Without any special character the pattern is plain text, compared with ordinal ==.
            if (!ContainsLikeSpecialChars(likePattern, 0, likePattern.Length))
                return (val) => val == likePattern;

            // This check must come before the leading-% branch. For the one-character pattern "%",
            // the count Length - 2 there would be -1, and IndexOfAny would throw
            // ArgumentOutOfRangeException. This branch also accepts null values.
            if (likePattern == "%")
                return (val) => true;

            if (likePattern[0] == '%')
            {
                // The inner range leaves out both ends, so "%ab%" checks only "ab". For "%%" the
                // range is empty and the test becomes Contains(""), which is true for any non-null
                // value.
                if (likePattern[likePattern.Length - 1] == '%'
                    && !ContainsLikeSpecialChars(likePattern, 1, likePattern.Length - 2))
                {
                    likePattern = likePattern.Substring(1, likePattern.Length - 2);
                    return (val) => val != null && val.Contains(likePattern);
                }

                // At this point the pattern starts with % but either does not end with one or has
                // special characters inside, so only the tail after the first character is
                // checked.
                if (!ContainsLikeSpecialChars(likePattern, 1, likePattern.Length - 1))
                {
                    likePattern = likePattern.Substring(1, likePattern.Length - 1);
                    return (val) => val != null && val.EndsWith(likePattern);
                }

                return BuildLikeRegexCondition(likePattern);
            }
            
            // A pattern that ends in % with plain text before it becomes a prefix test.
            if (likePattern[likePattern.Length - 1] == '%'
                && !ContainsLikeSpecialChars(likePattern, 0, likePattern.Length - 1))
            {
                likePattern = likePattern.Substring(0, likePattern.Length - 1);
                return (val) => val != null && val.StartsWith(likePattern);
            }

            return BuildLikeRegexCondition(likePattern);
        }

        /// <summary>
        /// The Regex is built once per condition and captured, so each row only runs IsMatch, and
        /// null values never match.
        /// </summary>
        private static Func<string, bool> BuildLikeRegexCondition(string likePattern)
        {
            Regex likeRegex = BuildRegexFromLike(likePattern);
            return (val) => val != null && likeRegex.IsMatch(val);
        }

        /// <summary>
        /// Translates the LIKE pattern piece by piece: % becomes .*, _ becomes ., and a bracket
        /// class such as [a-c] is copied into the regex as is. Runs of other characters, and a lone
        /// [ with no closing bracket, are escaped. Example: "a_[xy]%" becomes ^a.[xy].*$.
        /// </summary>
        private static Regex BuildRegexFromLike(string likePattern)
        {
            string normRegex = Regex.Replace(
                likePattern,
                @"[%_]|\[[^]]*\]|[^%_[]+|\[",
                (match) =>
                match.Value == "%" ? ".*"
                : match.Value == "_" ? "."
                : match.Value.StartsWith("[") && match.Value.EndsWith("]") ? match.Value
                : Regex.Escape(match.Value));

            // The ^ and $ anchors make the pattern cover the whole value, as LIKE does. Because
            // RegexOptions.Singleline is not set, the . produced for % and _ does not match a
            // newline.
            return new Regex("^" + normRegex + "$", RegexOptions.Compiled);
        }

        /// <summary>
        /// Searches only the count characters starting at startIndex; callers pass inner ranges so
        /// that a leading or trailing % is ignored.
        /// </summary>
        private static bool ContainsLikeSpecialChars(string likePattern, int startIndex, int count)
        {
            return likePattern.IndexOfAny(LIKE_SPECIAL_CHARS, startIndex, count) != -1;
        }

        /// <summary>
        /// Any of these characters rules out the equality, prefix, suffix and substring shortcuts.
        /// BuildRegexFromLike matches ^, ] and \ literally unless they sit inside a bracket class.
        /// </summary>
        private static readonly char[] LIKE_SPECIAL_CHARS = new char[]
        {
            '%', '_', '[', ']', '^', '\\'
        };

        /// <summary>
        /// One operator set shared by every builder; each builder handles a subset and throws for
        /// the rest.
        /// </summary>
        private enum Operator : byte
        {
            Equal,
            Greater,
            GreaterOrEqual,
            Lower,
            LowerOrEqual,
            Distinct,
            Between,
            Like
        }
    }
}
