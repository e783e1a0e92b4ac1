/*
 * Client exception raised with the fixed message key CANNOT_PERFORM_PARTIAL_CHECKIN and no
 * arguments.
 */
namespace Codice.Client.Common
{
    public class CannotPerformPartialCheckinException : CmClientException
    {
        public CannotPerformPartialCheckinException() :
            base("CANNOT_PERFORM_PARTIAL_CHECKIN")
        {
        }
    }
}
