/*
 * Defines the logging contract: a plain and a format-string method for each of five levels, debug
 * through fatal, plus checks for whether some levels are enabled.
 */
using System;

namespace Codice.LogWrapper
{
    public interface ILog
    {
        void Debug(object message);

        void DebugFormat(string format, params Object[] args);

        void Info(object message);

        void InfoFormat(string format, params Object[] args);

        void Warn(object message);

        void WarnFormat(string format, params Object[] args);

        void Error(object message);

        void ErrorFormat(string format, params Object[] args);

        void Fatal(object message);

        void FatalFormat(string format, params Object[] args);

        /// <summary>
        /// Only debug, info and warn have an enabled check; error and fatal have none.
        /// </summary>
        bool IsDebugEnabled();

        bool IsInfoEnabled();

        bool IsWarnEnabled();
    }
}
