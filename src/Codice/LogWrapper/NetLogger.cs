/*
 * Log events passed to BackgroundForwardingAppender are queued and handed to its attached
 * appenders on one background thread, so threads that log do not wait on appender I/O. log4net
 * thread-context properties belong to a single thread, so each event is paired with a snapshot of
 * the caller's ThreadContext properties when it is queued, and the worker puts that snapshot back
 * before forwarding. ActivateOptions starts the worker and must run before events are delivered.
 * OnClose stops intake, lets the worker drain the queue and then closes the attached appenders.
 * Configurator and NetLogger load an XML configuration file into log4net's default repository.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository;

namespace Codice.LogWrapper
{
    /// <summary>
    /// The producers (both Append overloads) and the single consumer (ProccessEvents) share mQueue
    /// and mbIsClosing, both guarded by mEventsLock, and use Monitor.Wait and Pulse to signal each
    /// other.
    /// </summary>
    internal class BackgroundForwardingAppender : ForwardingAppender
    {
        public BackgroundForwardingAppender()
        {
            mWorker = new Thread(ProccessEvents);
            // A background thread does not keep the process alive if OnClose is never called.
            mWorker.IsBackground = true;
        }

        public override void ActivateOptions()
        {
            mWorker.Name = "BackgroundForwardingAppender '" + Name + "' - worker";
            // Thread.Start throws if it is called a second time, so this appender can be activated
            // only once.
            mWorker.Start();
            base.ActivateOptions();
        }

        protected override void OnClose()
        {
            lock (mEventsLock)
            {
                // The flag is set under the lock, so no Append can enqueue after the worker has
                // seen the flag with an empty queue and exited.
                mbIsClosing = true;
                // Wakes the worker if it is blocked in Monitor.Wait on an empty queue.
                Monitor.PulseAll(mEventsLock);
            }
            // Blocks until the worker has forwarded every event queued before closing, so
            // base.OnClose closes the attached appenders only after they have received those
            // events.
            mWorker.Join();
            base.OnClose();
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (loggingEvent == null)
            {
                return;
            }

            // The wrapper is built on the calling thread because both the ThreadContext snapshot
            // and the thread name must come from the logging thread, not from the worker.
            LoggingEventInfo loggingEventInfo = LoggingEventInfo.Build(
                loggingEvent, ContextProperties.Get());

            lock (mEventsLock)
            {
                // Events that arrive after OnClose has started are dropped instead of being queued
                // with no worker left to read them.
                if (mbIsClosing)
                {
                    return;
                }

                mQueue.Enqueue(loggingEventInfo);
                Monitor.Pulse(mEventsLock);
            }
        }

        protected override void Append(LoggingEvent[] loggingEvents)
        {
            if (loggingEvents == null || loggingEvents.Length == 0)
            {
                return;
            }

            LoggingEventInfo[] eventInfos = new LoggingEventInfo[loggingEvents.Length];

            // One snapshot serves the whole batch, since every event in it is appended from this
            // same thread.
            ContextPropertyInfo[] contextProperties = ContextProperties.Get();
            for (int i = 0; i < loggingEvents.Length; ++i)
            {
                // The wrappers are built before the lock is taken, which keeps the time the lock
                // is held short.
                eventInfos[i] = LoggingEventInfo.Build(loggingEvents[i], contextProperties);
            }

            lock (mEventsLock)
            {
                if (mbIsClosing)
                {
                    return;
                }

                for (int i = 0; i < eventInfos.Length; ++i)
                {
                    mQueue.Enqueue(eventInfos[i]);
                }
                Monitor.Pulse(mEventsLock);
            }
        }

        void ProccessEvents()
        {
            while (true)
            {
                LoggingEventInfo eventInfo;
                lock (mEventsLock)
                {
                    // The count is checked again after each wake-up. The worker returns only when
                    // the queue is empty and closing was requested, so pending events are drained
                    // first.
                    while (mQueue.Count == 0)
                    {
                        if (!mbIsClosing)
                        {
                            Monitor.Wait(mEventsLock);
                            continue;
                        }

                        return;
                    }

                    eventInfo = mQueue.Dequeue();
                }

                // Replaces the worker's own thread context with the producer's snapshot, so
                // layouts that read thread properties see the values of the thread that logged.
                ContextProperties.Set(eventInfo.ContextProperties);
                // Runs outside the lock so that slow appenders do not block threads that are
                // appending.
                base.Append(eventInfo.LoggingEvent);
            }
        }


        bool mbIsClosing;
        readonly Thread mWorker;
        object mEventsLock = new object();
        readonly Queue<LoggingEventInfo> mQueue = new Queue<LoggingEventInfo>();
    }

    public class Configurator
    {
        /// <summary>
        /// Only the static members are used; the private constructor prevents instances.
        /// </summary>
        private Configurator() { }

        public static void Configure(string path)
        {
            // A missing file is silently ignored and leaves the current logging configuration as
            // it is.
            if (!File.Exists(path))
            {
                return;
            }

            NetLogger.Configure(path);
        }

        public static void ConfigureAndWatch(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            NetLogger.ConfigureAndWatch(path);
        }

        public static void ConfigureAndWatchWithCustomProperties(
            string path, Dictionary<string, string> customLogProperties)
        {
            if (!File.Exists(path))
            {
                return;
            }

            NetLogger.ConfigureAndWatchWithCustomProperties(
                path, customLogProperties);
        }
    }

    public static class ContextProperties
    {
        public static ContextPropertyInfo[] Get()
        {
            // Returns null when log4net reports no keys. Otherwise it returns one entry per key,
            // holding the value object found at the time of the call.
            string[] keys = log4net.ThreadContext.Properties.GetKeys();
            if (keys == null)
            {
                return null;
            }

            ContextPropertyInfo[] result = new ContextPropertyInfo[keys.Length];
            for (int i = 0; i < keys.Length; ++i)
            {
                string name = keys[i];
                result[i] = new ContextPropertyInfo(name, log4net.ThreadContext.Properties[name]);
            }
            return result;
        }

        public static void Set(ContextPropertyInfo[] properties)
        {
            // Cleared first so that properties left by the previous event on this thread are not
            // carried into the next one.
            log4net.ThreadContext.Properties.Clear();

            if (properties == null)
            {
                return;
            }

            foreach (ContextPropertyInfo property in properties)
            {
                log4net.ThreadContext.Properties[property.Name] = property.Value;
            }
        }
    }

    public class ContextPropertyInfo
    {
        public readonly string Name;
        public readonly object Value;

        public ContextPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// An immutable pair of a log4net event and the thread-context snapshot taken when the event
    /// was queued.
    /// </summary>
    public class LoggingEventInfo
    {
        public readonly LoggingEvent LoggingEvent;
        public readonly ContextPropertyInfo[] ContextProperties;

        LoggingEventInfo(LoggingEvent loggingEvent, ContextPropertyInfo[] contextProperties)
        {
            LoggingEvent = loggingEvent;
            ContextProperties = contextProperties;
        }

        public static LoggingEventInfo Build(LoggingEvent loggingEvent, ContextPropertyInfo[] contextProperties)
        {
            SaveOriginalThreadName(loggingEvent);
            return new LoggingEventInfo(loggingEvent, contextProperties);
        }

        static void SaveOriginalThreadName(LoggingEvent loggingEvent)
        {
            if (loggingEvent == null)
            {
                return;
            }

            // Reading ThreadName makes log4net capture the current thread's name into the event,
            // so the recorded name is the caller's and not the background worker's.
            string originalThreadName = loggingEvent.ThreadName;
        }
    }
}

namespace Codice.LogWrapper
{
    /// <summary>
    /// Loads a log4net XML configuration file into the repository that LogManager uses.
    /// </summary>
    public static class NetLogger
    {
        public static void Configure(string path)
        {
            log4net.Config.XmlConfigurator.Configure(
                LogManager.GetRepository(), new FileInfo(path));
        }

        public static void ConfigureAndWatch(string path)
        {
            // XmlConfigurator.ConfigureAndWatch also reloads the configuration whenever the file
            // changes.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(
                LogManager.GetRepository(), new FileInfo(path));
        }

        /// <summary>
        /// The properties (such as NodeName) are set globally before the file is read, so the
        /// layouts that name them with %property{...} find them.
        /// </summary>
        public static void ConfigureAndWatchWithCustomProperties(
            string path, Dictionary<string, string> customLogProperties)
        {
            // A null dictionary only skips setting properties; the file is still loaded.
            if (customLogProperties != null)
            {
                foreach (KeyValuePair<string, string> property in customLogProperties)
                    log4net.GlobalContext.Properties[property.Key] = property.Value;
            }

            ConfigureAndWatch(path);
        }
    }
}
