/*
 * Wraps log4net behind the ILog interface. GetLogger asks log4net for a logger in the repository
 * tied to this assembly and wraps it in a Log4NetLogger, which forwards each call unchanged.
 * GetLogFileAppenders reads the same repository to list the log files, so both depend on that
 * repository being configured.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using log4net.Appender;
using log4net.Repository;

namespace Codice.LogWrapper
{
    /// <summary>
    /// Entry point to the logging system: hands out loggers backed by log4net, all in the
    /// repository of this assembly, which NetLogger configures.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger(string name)
        {
            return new Log4NetLogger(log4net.LogManager.GetLogger(RepositoryAssembly, name));
        }

        public static ILog GetLogger(Type type)
        {
            return new Log4NetLogger(log4net.LogManager.GetLogger(RepositoryAssembly, type));
        }

        /// <summary>
        /// Sets a value in log4net's per-thread context, so it appears only in events logged later
        /// from the calling thread.
        /// </summary>
        public static void SetThreadContextProperty(string key, object value)
        {
            log4net.ThreadContext.Properties[key] = value;
        }

        /// <summary>
        /// The files that the configured file appenders write to.
        /// </summary>
        public static IList<string> GetLogFileAppenders()
        {
            List<string> result = new List<string>();
            // FileAppender subclasses such as RollingFileAppender also pass the cast; other
            // appenders, and those with no file set, are skipped.
            foreach (IAppender appender in GetRepository().GetAppenders())
            {
                FileAppender fileAppender = appender as FileAppender;
                if (fileAppender == null || string.IsNullOrEmpty(fileAppender.File))
                    continue;

                result.Add(fileAppender.File);
            }
            return result;
        }

        internal static ILoggerRepository GetRepository()
        {
            return log4net.LogManager.GetRepository(RepositoryAssembly);
        }

        /// <summary>
        /// Every lookup uses this assembly's repository, so configuration reaches these loggers
        /// only if it targets the same repository.
        /// </summary>
        internal static readonly Assembly RepositoryAssembly = typeof(LogManager).Assembly;
    }

    /// <summary>
    /// ILog over a log4net logger.
    /// </summary>
    internal class Log4NetLogger : ILog
    {
        internal Log4NetLogger(log4net.ILog log)
        {
            mLog = log;
        }

        public void Debug(object message) { mLog.Debug(message); }

        public void DebugFormat(string format, params Object[] args) { mLog.DebugFormat(format, args); }

        public void Info(object message) { mLog.Info(message); }

        public void InfoFormat(string format, params Object[] args) { mLog.InfoFormat(format, args); }

        public void Warn(object message) { mLog.Warn(message); }

        public void WarnFormat(string format, params Object[] args) { mLog.WarnFormat(format, args); }

        public void Error(object message) { mLog.Error(message); }

        public void ErrorFormat(string format, params Object[] args) { mLog.ErrorFormat(format, args); }

        public void Fatal(object message) { mLog.Fatal(message); }

        public void FatalFormat(string format, params Object[] args) { mLog.FatalFormat(format, args); }

        /// <summary>
        /// These methods forward log4net's level properties; check them before building costly log
        /// text.
        /// </summary>
        public bool IsDebugEnabled() { return mLog.IsDebugEnabled; }

        public bool IsInfoEnabled() { return mLog.IsInfoEnabled; }

        public bool IsWarnEnabled() { return mLog.IsWarnEnabled; }

        readonly log4net.ILog mLog;
    }
}
