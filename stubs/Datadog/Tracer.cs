// Stand-in for the Datadog.Trace library (no registry here serves it): a tracer that records
// nothing. Only the members that the server calls are here.
using System;
using System.Collections.Generic;

namespace Datadog.Trace
{
    public class Tracer
    {
        public static Tracer Instance { get; } = new Tracer();

        public Scope StartActive(
            string operationName,
            string serviceName = null,
            DateTimeOffset? startTime = null,
            bool finishOnClose = true)
        {
            Span span = new Span(operationName, serviceName, startTime ?? DateTimeOffset.UtcNow);
            return new Scope(span, finishOnClose);
        }
    }

    public class Scope : IDisposable
    {
        public Span Span { get; private set; }

        internal Scope(Span span, bool finishOnClose)
        {
            Span = span;
            mbFinishOnClose = finishOnClose;
        }

        public void Dispose()
        {
            if (mbFinishOnClose)
                Span.Finish();
        }

        readonly bool mbFinishOnClose;
    }

    public class Span
    {
        public string OperationName { get; set; }
        public string ServiceName { get; set; }
        public string ResourceName { get; set; }
        public string Type { get; set; }
        public bool Error { get; set; }
        public DateTimeOffset StartTime { get; private set; }
        public bool IsFinished { get; private set; }

        internal Span(string operationName, string serviceName, DateTimeOffset startTime)
        {
            OperationName = operationName;
            ServiceName = serviceName;
            StartTime = startTime;
        }

        public Span SetTag(string key, string value)
        {
            mTags[key] = value;
            return this;
        }

        public string GetTag(string key)
        {
            string value;
            return mTags.TryGetValue(key, out value) ? value : null;
        }

        public void SetException(Exception exception)
        {
            Error = true;
            SetTag("error.msg", exception.Message);
            SetTag("error.type", exception.GetType().ToString());
        }

        public void Finish()
        {
            IsFinished = true;
        }

        readonly Dictionary<string, string> mTags = new Dictionary<string, string>();
    }
}
