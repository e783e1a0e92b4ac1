/*
 * Client exception raised with the fixed message key CANNOT_PERFORM_PARTIAL_UNDO and no arguments.
 */
namespace Codice.Client.Common
{
    public class CannotPerformPartialUndoException : CmClientException
    {
        public CannotPerformPartialUndoException() :
            base("CANNOT_PERFORM_PARTIAL_UNDO")
        {
        }
    }
}
