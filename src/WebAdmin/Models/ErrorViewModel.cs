/*
 * Holds a request id for the error view, with two equivalent checks that it is set and non-empty.
 */
namespace WebAdmin.Models
{
    public class ErrorViewModel
    {
        public string RequestId { get; set; }

        public bool ShowRequestId()
        {
            return !string.IsNullOrEmpty(RequestId);
        }

        public bool ShouldShowRequestId() => !string.IsNullOrEmpty(RequestId);
    }
}
