/*
 * Commit failure raised when there is nothing to commit, with a default message when none is
 * given.
 */
namespace Codice.Foreign
{
    public class ForeignSCMCommitNoChangesException : ForeignSCMCommitException
    {
        public ForeignSCMCommitNoChangesException()
            : base("No changes to commit")
        {
        }

        public ForeignSCMCommitNoChangesException(string message)
            : base(message)
        {
        }
    }
}
