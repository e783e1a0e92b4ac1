/*
 * Builds a snapshot of the server's running method calls and worker pool state. The calls from
 * CallLog are sorted by elapsed time, shortest first, and each is copied into a MethodCall. The
 * worker pool's queue length, thread count and free threads are read afterwards, so the two parts
 * are not taken at the same instant.
 */
using System;
using System.Collections.Generic;

using PlasticPipe.Server;

using CallLog = PlasticPipe.Server.CallLog;

using WebAdmin.Monitor.Models;

namespace WebAdmin.Monitor.Controllers.ActiveMethodCalls
{
    public static class ActiveMethodCallsModelBuilder
    {
        internal static ActiveMethodCallsModel Build()
        {
            ActiveMethodCallsModel model = new ActiveMethodCallsModel();

            model.ActiveMethodCalls = new List<MethodCall>();

            List<PlasticMethodCall> callList = CallLog.GetRunningMethodCalls();

            callList.Sort(
                delegate(PlasticMethodCall c1, PlasticMethodCall c2)
                    {
                        // DateTime.Now is read again in each comparison and once more when each
                        // call is copied, so a displayed Time can be slightly later than the value
                        // it was sorted on.
                        return c1.GetTime(DateTime.Now).CompareTo(c2.GetTime(DateTime.Now));
                    });

            foreach (PlasticMethodCall call in callList)
            {
                model.ActiveMethodCalls.Add(GetMethodCall(call));
            }

            int queuedMessages;
            int threadCount;
            long nFreeThreads;

            WorkerThreadPool.Get().GetStatus(out queuedMessages, out threadCount, out nFreeThreads);

            model.RequestsEnqueued = queuedMessages;
            model.WorkerThreads = threadCount;
            // The free thread count arrives as a long and is narrowed to int.
            model.FreeWorkerThreads = (int)nFreeThreads;

            return model;
        }

        private static MethodCall GetMethodCall(PlasticMethodCall call)
        {
            MethodCall result = new MethodCall();

            result.Name = CallLog.MethodNameToString(call.Name);
            result.IP = call.ClientAddress;
            result.Time = call.GetTime(DateTime.Now);
            result.Thread = call.Thread;
            result.User = call.UserName;

            return result;
        }
    }
}
