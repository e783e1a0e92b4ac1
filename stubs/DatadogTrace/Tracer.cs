// Stands in for the Datadog.Trace APM client (Tracer, Scope, Span, SpanTypes, Tags), which no
// package registry here serves. It is a tracer that records nothing: spans keep the values set on
// them and are dropped when their scope closes.
using System;
using System.Collections.Generic;

namespace Datadog.Trace
{
    public interface ISpanContext
    {
    }

    public class Tracer
    {
        public static Tracer Instance { get; } = new Tracer();

        public Scope StartActive(
            string operationName,
            ISpanContext parent = null,
            string serviceName = null,
            DateTimeOffset? startTime = null,
            bool finishOnClose = true)
        {
            // The parent argument is ignored and the new scope is not made the active one in this
            // stub, unlike Datadog's tracer, which makes the span a child of that context and
            // sends it to the agent when it finishes.
            return new Scope(new Span(operationName, serviceName,
                startTime ?? DateTimeOffset.UtcNow), finishOnClose);
        }
    }

    public class Scope : IDisposable
    {
        public Span Span { get; }

        internal Scope(Span span, bool bFinishOnClose)
        {
            Span = span;
            mbFinishOnClose = bFinishOnClose;
        }

        public void Close()
        {
            if (mbFinishOnClose)
                Span.Finish();
        }

        public void Dispose()
        {
            Close();
        }

        readonly bool mbFinishOnClose;
    }

    public class Span : IDisposable
    {
        public string OperationName { get; set; }
        public string ServiceName { get; set; }
        public string ResourceName { get; set; }
        public string Type { get; set; }
        public bool Error { get; set; }
        public DateTimeOffset StartTime { get; }
        public TimeSpan Duration { get; private set; }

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
            SetTag("error.stack", exception.StackTrace);
        }

        public void Finish()
        {
            if (Duration == TimeSpan.Zero)
                Duration = DateTimeOffset.UtcNow - StartTime;
        }

        public void Dispose()
        {
            Finish();
        }

        readonly Dictionary<string, string> mTags = new Dictionary<string, string>();
    }

    public static class SpanTypes
    {
        public const string Http = "http";
    }

    public static class Tags
    {
        public const string HttpMethod = "http.method";
        public const string HttpStatusCode = "http.status_code";
    }
}
