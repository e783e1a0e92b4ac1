/*
 * Holds the running method calls and the worker pool counts that ActiveMethodCallsModelBuilder
 * fills in.
 */
using System;
using System.Collections.Generic;

using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Monitor.Models
{
    public class ActiveMethodCallsModel
    {
        public List<MethodCall> ActiveMethodCalls { get; set; }

        [Display(Name = "Requests enqueued")]
        public int RequestsEnqueued { get; set; }

        [Display(Name = "Worker threads")]
        public int WorkerThreads { get; set; }

        [Display(Name = "Free worker threads")]
        public int FreeWorkerThreads { get; set; }
    }

    public class MethodCall
    {
        public string Name { get; set; }
        public string IP { get; set; }
        /// <summary>
        /// Elapsed time of the call as GetTime returned it at build time; Name holds the CallLog
        /// string form of the method.
        /// </summary>
        public TimeSpan Time { get; set; }
        public int Thread { get; set; }
        public string User { get; set; }
    }
}
