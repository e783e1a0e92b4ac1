/*
 * Base type for failures raised while committing to another version-control system.
 */
namespace Codice.Foreign
{
    public class ForeignSCMCommitException : ForeignSCMException
    {
        public ForeignSCMCommitException(string message)
            : base(message)
        {
        }
    }
}
