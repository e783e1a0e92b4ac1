/*
 * Holds the plan-status fields parsed from a client reply, and declares the exception raised when
 * a plug is not found.
 */
using System;
namespace Codice.CM.Server.WebSockets
{
    public class PlanStatus
    {
        public bool IsFinished;
        public bool Succeeded;
        public string Explanation;
    }

    public class PlugNotFoundException : Exception
    {
        public PlugNotFoundException(string message) : base(message)
        {

        }
    }
}
