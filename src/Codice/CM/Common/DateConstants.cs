/*
 * Recognizes relative date keywords in queries, such as "today", "this week" or "3 days ago", and
 * turns them into DateTime values. IsDateConstant and TranlateDateConstant both classify text
 * through GetDateConstantTypeFromString. That method tries exact, case-sensitive matches on fixed
 * keys first, then substring searches for the "ago" families. For those families,
 * GetNumberOfDateConstant extracts the count. Calendar keywords yield local midnight, while "ago"
 * keywords subtract from the current local time and keep the time of day.
 */
using System;
using System.Globalization;

namespace Codice.CM.Common
{
    public static class DateConstants
    {
        /// <summary>
        /// Text that is not a keyword falls through to today's date. Callers are expected to test
        /// IsDateConstant first, as AttributeChecker.CheckDate does.
        /// </summary>
        public static System.DateTime TranlateDateConstant(string value)
        {
            DateConstantType type = GetDateConstantTypeFromString(value);
            switch (type)
            {
                case DateConstantType.today:
                    return GetTodayDate();
                case DateConstantType.yesterday:
                    return GetYesterdayDate();
                case DateConstantType.thisweek:
                    return GetFirstDayOfWeek();
                case DateConstantType.thismonth:
                    return GetFirstDayOfMonth();
                case DateConstantType.thisyear:
                    return GetFirstDayOfYear();
                case DateConstantType.onedayago:
                    return GetOneDayAgoDate();
                case DateConstantType.oneweekago:
                    return GetOneWeekAgoDate();
                case DateConstantType.onemonthago:
                    return GetOneMonthAgoDate();
                case DateConstantType.daysago:
                    return GetNDaysAgoDate(
                        GetNumberOfDateConstant(value));
                case DateConstantType.weeksago:
                    return GetNWeeksAgoDate(
                        GetNumberOfDateConstant(value));
                case DateConstantType.monthsago:
                    return GetNMonthsAgoDate(
                        GetNumberOfDateConstant(value));
                case DateConstantType.yearsago:
                    return GetNYearsAgoDate(
                        GetNumberOfDateConstant(value));
            }

            return GetTodayDate();
        }

        internal static bool IsDateConstant(string value)
        {
            DateConstantType type = GetDateConstantTypeFromString(value);
            return type != DateConstantType.nodateconstant;
        }

        /// <summary>
        /// Supports two shapes. The spaced form takes the text before the first space: "3 days ago"
        /// gives n = 1, Substring(0, 2) = "3 " and result 3. The other form reads between the
        /// parentheses: "daysago(5)" gives start 7, end 9 and "5". A non-numeric count throws
        /// FormatException, which CheckDate reports as a wrong date. Anything without either shape
        /// returns 0.
        /// </summary>
        public static int GetNumberOfDateConstant(string line)
        {
            if ((line.IndexOf(DAYSAGO_KEY2) > -1)
                || (line.IndexOf(WEEKSAGO_KEY2) > -1)
                || (line.IndexOf(MONTHSAGO_KEY2) > -1)
                || (line.IndexOf(YEARSAGO_KEY2) > -1))
            {
                int n = line.IndexOf(" ");
                return System.Convert.ToInt32(line.Substring(0, n + 1));
            }
            else
            {
                int startNumber = line.IndexOf("(");
                int endNumber = line.IndexOf(")");

                if ((startNumber != -1) && (endNumber != -1))
                {
                    return System.Convert.ToInt32(
                        line.Substring(startNumber + 1, endNumber - startNumber - 1));
                }
            }

            return 0;
        }

        /// <summary>
        /// This is a substring test, so any text containing "daysago" or "days ago" matches,
        /// wherever the count sits.
        /// </summary>
        public static bool IsDaysAgoDateConstant(string line)
        {
            return ((line.IndexOf(DAYSAGO_KEY) > -1)
                || (line.IndexOf(DAYSAGO_KEY2) > -1));
        }

        public static bool IsWeeksAgoDateConstant(string line)
        {
            return ((line.IndexOf(WEEKSAGO_KEY) > -1)
                || (line.IndexOf(WEEKSAGO_KEY2) > -1));
        }

        public static bool IsMonthsAgoDateConstant(string line)
        {
            return ((line.IndexOf(MONTHSAGO_KEY) > -1)
                || (line.IndexOf(MONTHSAGO_KEY2) > -1));
        }

        public static bool IsYearsAgoDateConstant(string line)
        {
            return ((line.IndexOf(YEARSAGO_KEY) > -1)
                || (line.IndexOf(YEARSAGO_KEY2) > -1));
        }

        /// <summary>
        /// Comparison is case-sensitive, so "Today" is not a keyword and goes to normal date
        /// parsing. The fixed one-unit keys are checked before the plural families, which are
        /// tested in the order days, weeks, months, years.
        /// </summary>
        static DateConstantType GetDateConstantTypeFromString(string line)
        {
            if (line == TODAY_KEY)
                return DateConstantType.today;

            if (line == YESTERDAY_KEY)
                return DateConstantType.yesterday;

            if ((line == THISWEEK_KEY) || (line == THISWEEK_KEY2))
                return DateConstantType.thisweek;

            if ((line == THISMONTH_KEY) || (line == THISMONTH_KEY2))
                return DateConstantType.thismonth;

            if ((line == THISYEAR_KEY) || (line == THISYEAR_KEY2))
                return DateConstantType.thisyear;

            if ((line == ONEDAYAGO_KEY) ||
                (line == ONEDAYAGO_KEY2))
                return DateConstantType.onedayago;

            if ((line == ONEWEEKAGO_KEY) || (line == ONEWEEKAGO_KEY2))
                return DateConstantType.oneweekago;

            if ((line == ONEMONTHAGO_KEY) || (line == ONEMONTHAGO_KEY2))
                return DateConstantType.onemonthago;

            if (IsDaysAgoDateConstant(line))
                return DateConstantType.daysago;

            if (IsWeeksAgoDateConstant(line))
                return DateConstantType.weeksago;

            if (IsMonthsAgoDateConstant(line))
                return DateConstantType.monthsago;

            if (IsYearsAgoDateConstant(line))
                return DateConstantType.yearsago;

            return DateConstantType.nodateconstant;
        }

        static System.DateTime GetTodayDate()
        {
            return System.DateTime.Today;
        }

        static System.DateTime GetYesterdayDate()
        {
            return System.DateTime.Today.AddDays(-1);
        }

        /// <summary>
        /// The result depends on CurrentCulture. Example: on a Wednesday in a culture whose week
        /// starts Monday, the loop steps back twice.
        /// </summary>
        static System.DateTime GetFirstDayOfWeek()
        {
            System.DayOfWeek firstDayOfWeek =
                System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            System.DateTime result = System.DateTime.Today;

            while (result.DayOfWeek != firstDayOfWeek)
                result = result.AddDays(-1);

            return result;
        }

        static System.DateTime GetFirstDayOfMonth()
        {
            System.DateTime actDate = System.DateTime.Today;

            return new System.DateTime(actDate.Year, actDate.Month, 1);
        }

        static System.DateTime GetFirstDayOfYear()
        {
            return new System.DateTime(
                 System.DateTime.Today.Year, 1, 1);
        }

        /// <summary>
        /// Uses Now rather than Today, so the result keeps the current time of day, unlike
        /// "yesterday", which gives midnight.
        /// </summary>
        static System.DateTime GetOneDayAgoDate()
        {
            return System.DateTime.Now.AddDays(-1);
        }

        static System.DateTime GetNDaysAgoDate(int n)
        {
            return System.DateTime.Now.AddDays(-n);
        }

        static System.DateTime GetOneWeekAgoDate()
        {
            return System.DateTime.Now.AddDays(-7);
        }

        static System.DateTime GetNWeeksAgoDate(int n)
        {
            return System.DateTime.Now.AddDays(-7 * n);
        }

        /// <summary>
        /// AddMonths clamps to the end of the target month, so 31 March becomes the last day of
        /// February.
        /// </summary>
        static System.DateTime GetOneMonthAgoDate()
        {
            return System.DateTime.Now.AddMonths(-1);
        }

        static System.DateTime GetNMonthsAgoDate(int n)
        {
            return System.DateTime.Now.AddMonths(-n);
        }

        static System.DateTime GetNYearsAgoDate(int n)
        {
            return System.DateTime.Now.AddYears(-n);
        }

        /// <summary>
        /// nodateconstant is the "not a keyword" result that IsDateConstant tests against.
        /// </summary>
        public enum DateConstantType : byte
        {
            today,
            yesterday,
            thisweek,
            thismonth,
            thisyear,
            onedayago,
            oneweekago,
            onemonthago,
            daysago,
            weeksago,
            monthsago,
            yearsago,
            nodateconstant
        }

        /// <summary>
        /// The keys are compared case-sensitively. Each KEY2 is the spaced spelling of the same
        /// keyword. These are mutable public fields, read on every classification.
        /// </summary>
        public static string TODAY_KEY = "today";
        public static string YESTERDAY_KEY = "yesterday";
        public static string THISWEEK_KEY = "thisweek";
        public static string THISWEEK_KEY2 = "this week";
        public static string THISMONTH_KEY = "thismonth";
        public static string THISMONTH_KEY2 = "this month";
        public static string THISYEAR_KEY = "thisyear";
        public static string THISYEAR_KEY2 = "this year";
        public static string ONEDAYAGO_KEY = "onedayago";
        public static string ONEDAYAGO_KEY2 = "one day ago";
        public static string ONEWEEKAGO_KEY = "oneweekago";
        public static string ONEWEEKAGO_KEY2 = "one week ago";
        public static string ONEMONTHAGO_KEY = "onemonthago";
        public static string ONEMONTHAGO_KEY2 = "one month ago";
        public static string DAYSAGO_KEY = "daysago";
        public static string DAYSAGO_KEY2 = "days ago";
        public static string WEEKSAGO_KEY = "weeksago";
        public static string WEEKSAGO_KEY2 = "weeks ago";
        public static string MONTHSAGO_KEY = "monthsago";
        public static string MONTHSAGO_KEY2 = "months ago";
        public static string YEARSAGO_KEY = "yearsago";
        public static string YEARSAGO_KEY2 = "years ago";
    }
}
