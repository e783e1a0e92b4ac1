/*
 * Reports each completed server method call to Datadog APM as a trace span once Enable has
 * registered EndMethodCallDelegate with CallLog. The delegate sends calls with a non-ignored error
 * to TrackException and all others to TrackRequest. Both open a span back-dated to the call's
 * start time through CreateScope and fill shared connection and client tags through
 * FillTelemetryContext. Each then adds its own outcome tags before finishing the span.
 */
using PlasticPipe.Server;
using Datadog.Trace;
using System;
using Codice.CM.Common;
using System.Net.Http;

namespace Codice.CM.Server.Datadog
{
    static class DatadogApm
    {
        internal static void Enable()
        {
            // Spans are produced only for calls that end after this registration.
            CallLog.RegisterMethodCallTelemetryClient(EndMethodCallDelegate);
        }

        static void EndMethodCallDelegate(
            PlasticMethodCall methodCall,
            long conn,
            string protocol,
            long recvBytes,
            long recvTime,
            long sentBytes,
            long sendTime,
            long processMessageTime,
            long queuedTime)
        {
            // Errors listed in IsIgnoredError skip the exception path and are recorded as ordinary
            // requests.
            if (methodCall.Error != null && !IsIgnoredError(methodCall.Error))
            {
                TrackException(methodCall, conn, protocol);
                return;
            }

            TrackRequest(methodCall, conn, protocol, recvBytes, recvTime,
                         sentBytes, sendTime, processMessageTime, queuedTime);
        }

        static void TrackRequest(
            PlasticMethodCall methodCall,
            long conn,
            string protocol,
            long recvBytes,
            long recvTime,
            long sentBytes,
            long sendTime,
            long processMessageTime,
            long queuedTime)
        {
            using (var scope = CreateScope(methodCall))
            {
                var span = scope.Span;
                FillTelemetryContext(span, methodCall, conn, protocol);

                // On this path the error is null or ignored, so the flag comes only from a closed
                // client connection.
                var error = !IsSuccessfulCall(methodCall);

                span.Error = error;
                // Every request span gets status 500 on failure and 200 otherwise; all numeric
                // metrics are stored as strings.
                span.SetTag("http.status_code", error ? "500" : "200");
                span.SetTag("isRetry", methodCall.IsMethodRetry.ToString());
                span.SetTag("performance.receive.bytes", recvBytes.ToString());
                span.SetTag("performance.receive.time", recvTime.ToString());
                span.SetTag("performance.send.bytes", sentBytes.ToString());
                span.SetTag("performance.send.time", sendTime.ToString());
                span.SetTag("performance.queuedTime", queuedTime.ToString());
                span.SetTag("performance.processMessageTime", processMessageTime.ToString());
                span.SetTag("performance.deserializationTime", methodCall.DeserializationTime.ToString());
                span.SetTag("performance.methodProcessTime", methodCall.MethodProcessTime.ToString());
                span.SetTag("performance.serializationTime", methodCall.SerializationTime.ToString());
                span.SetTag("performance.compressTime", methodCall.CompressTime.ToString());
                span.SetTag("performance.cpu", methodCall.GetThreadTime().ToString());

                span.Finish();
            }
        }

        static void TrackException(
            PlasticMethodCall methodCall,
            long conn,
            string protocol)
        {
            using (var scope = CreateScope(methodCall))
            {
                var span = scope.Span;

                FillTelemetryContext(span, methodCall, conn, protocol);

                span.Error = true;
                span.SetTag("http.status_code", "500");
                // Attaches the exception details to the span; for a CmException, the key message
                // is added as a separate tag.
                span.SetException(methodCall.Error);

                if (methodCall.Error is CmException)
                    span.SetTag("keyMessage", ((CmException)methodCall.Error).KeyMessage);

                span.Finish();
            }
        }

        static void FillTelemetryContext(
            Span span,
            PlasticMethodCall methodCall,
            long conn,
            string protocol)
        {
            // Upper-casing with the invariant culture makes "org" and "Org" give the same tag
            // value; a null or empty organization becomes {MISSING}.
            string organizationName = string.IsNullOrEmpty(methodCall.Organization) ?
                "{MISSING}" :
                methodCall.Organization.ToUpperInvariant();

            span.Type = "custom";
            // The resource name is the method name as formatted by CallLog, so spans group by
            // method.
            span.ResourceName = CallLog.MethodNameToString(methodCall.Name);

            span.SetTag("requestId", methodCall.RequestId.ToString());
            span.SetTag("thread", methodCall.Thread.ToString());
            span.SetTag("connectionId", conn.ToString());
            span.SetTag("client.organizationName", organizationName);
            span.SetTag("client.userName", methodCall.UserName);
            span.SetTag("client.buildNumber", methodCall.ClientBuildNumber.ToString());
            // The client address is recorded under both client.ip and client.address.
            span.SetTag("client.ip", methodCall.ClientAddress);
            span.SetTag("client.address", methodCall.ClientAddress);
            span.SetTag("client.protocol", protocol);

            span.SetTag("server.buildNumber", mAssemblyVersion.ToString());
            span.SetTag("server.clrVersion", Environment.Version.ToString());
        }

        /// <summary>
        /// Only CmException instances whose KeyMessage equals one of the eleven keys below count as
        /// ignored; any other exception type is never ignored.
        /// </summary>
        static bool IsIgnoredError(Exception ex)
        {
            if (!(ex is CmException))
                return false;

            return (
                ((CmException)ex).KeyMessage == "ADMIN_COMMAND_NOT_ALLOWED_ON_CLOUD" ||
                ((CmException)ex).KeyMessage == "ATT_ALREADY_EXISTS" ||
                ((CmException)ex).KeyMessage == "BRANCH_ALREADY_EXISTS" ||
                ((CmException)ex).KeyMessage == "INCOMPATIBLE_AUTH_MODES" ||
                ((CmException)ex).KeyMessage == "ITEM_LOCK_OUT_OF_DATE" ||
                ((CmException)ex).KeyMessage == "ITEMS_ALREADY_LOCKED" ||
                ((CmException)ex).KeyMessage == "MERGE_NEEDED" ||
                ((CmException)ex).KeyMessage == "MERGE_TO_FOUND_CONFLICTS" ||
                ((CmException)ex).KeyMessage == "MK_ALREADY_EXISTS" ||
                ((CmException)ex).KeyMessage == "REP_ALREADY_EXISTS" ||
                ((CmException)ex).KeyMessage == "SECURITY_NO_PERM_FOR_OPERATION");
        }

        static bool IsSuccessfulCall(PlasticMethodCall methodCall)
        {
            // A call aborted because the client closed the connection counts as failed even
            // without an error.
            if (methodCall.AbortedClientConnectionClosed)
                return false;

            // If an error occurs it is considered a tracked error if it is not ignored
            // Exceptions are always tracked on TrackException method.
            if (methodCall.Error != null && !IsIgnoredError(methodCall.Error))
                return false;

            return true;
        }

        /// <summary>
        /// Starts the span at the call's StartTime converted to UTC, so its duration covers the
        /// whole call rather than only this reporting step. finishOnClose makes disposing the scope
        /// close the span as well.
        /// </summary>
        static Scope CreateScope(PlasticMethodCall methodCall)
        {
            return Tracer.Instance.StartActive(
                "method.call",
                serviceName: mServiceName,
                startTime: methodCall.StartTime.ToUniversalTime(),
                finishOnClose: true);
        }

        /// <summary>
        /// Service name under which all spans are reported.
        /// </summary>
        const string mServiceName = "plasticd";

        /// <summary>
        /// Read once when the type is initialised and reported as the server build number on every
        /// span.
        /// </summary>
        static Version mAssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
    }
}
