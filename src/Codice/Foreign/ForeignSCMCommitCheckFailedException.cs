/*
 * Commit failure raised when checks rejected the commit, optionally carrying the collected
 * failures.
 */
namespace Codice.Foreign
{
    public class ForeignSCMCommitCheckFailedException : ForeignSCMCommitException
    {
        /// <summary>
        /// Stays null when either of the first two constructors is used, so callers of Failures
        /// must handle null.
        /// </summary>
        private ForeignSCMCommitCheckFailures failures;

        public ForeignSCMCommitCheckFailedException()
            : base("Commit check failed")
        {
        }

        public ForeignSCMCommitCheckFailedException(string message)
            : base(message)
        {
        }

        public ForeignSCMCommitCheckFailedException(
            string message,
            ForeignSCMCommitCheckFailures failures)
            : base(message)
        {
            this.failures = failures;
        }

        public ForeignSCMCommitCheckFailures Failures
        {
            get { return failures; }
        }
    }
}
