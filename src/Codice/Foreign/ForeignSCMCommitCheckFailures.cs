/*
 * Collects the reasons a commit check failed: conflict, policy-failure and check-in-note messages
 * in three lists, plus one evaluation exception message.
 */
using System.Collections;

namespace Codice.Foreign
{
    public class ForeignSCMCommitCheckFailures
    {
        /// <summary>
        /// The lists start empty rather than null, so the getters below never return null and
        /// callers can iterate without checks.
        /// </summary>
        private ArrayList conflicts = new ArrayList();
        private ArrayList policyfailures = new ArrayList();
        private ArrayList checkin_notes = new ArrayList();
        private string evaluation_exception;

        public void AddConflict(string message)
        {
            conflicts.Add(message);
        }

        public void AddPolicyFailure(string message)
        {
            policyfailures.Add(message);
        }

        public void AddCheckinNote(string message)
        {
            checkin_notes.Add(message);
        }

        /// <summary>
        /// Overwrites any earlier message, so only the last one is kept.
        /// </summary>
        public void SetEvaluationException(string message)
        {
            evaluation_exception = message;
        }

        /// <summary>
        /// Returns the live list, so any change made through it shows up in this object.
        /// </summary>
        public ArrayList Conflicts
        {
            get { return conflicts; }
        }

        public ArrayList PolicyFailures
        {
            get { return policyfailures; }
        }

        public ArrayList CheckinNotes
        {
            get { return checkin_notes; }
        }

        public string EvaluationException
        {
            get { return evaluation_exception; }
        }
    }
}
