/*
 * Pairs outgoing requests with their responses. RegisterNewRequest stores a completion source
 * under a new GUID id, and FinalizeRequest completes and removes it when a response carrying that
 * id arrives.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Codice.CM.Server.WebSockets
{
    internal class RequestResponse
    {
        internal Request RegisterNewRequest()
        {
            Request request = new Request();

            lock (mLock)
            {
                mRequests.Add(request.Id, request.TaskSource);
            }

            return request;
        }

        internal void FinalizeRequest(string requestId, string message)
        {
            TaskCompletionSource<string> taskSource;

            lock (mLock)
            {
                // Unknown ids, and second responses for a request that has already finished, are
                // ignored.
                if (!mRequests.TryGetValue(requestId, out taskSource))
                    return;

                mRequests.Remove(requestId);
            }

            // Completing outside the lock keeps code that waits on the task from running while the
            // lock is held.
            taskSource.SetResult(message);
        }

        internal class Request
        {
            internal readonly string Id = Guid.NewGuid().ToString();
            internal readonly TaskCompletionSource<string> TaskSource =
                new TaskCompletionSource<string>();
        }

        object mLock = new object();
        Dictionary<string, TaskCompletionSource<string>> mRequests =
            new Dictionary<string, TaskCompletionSource<string>>();
    }
}
